/*
 * Encodes and decodes one service message as a 19-byte header followed by a body. The header holds
 * a 4-byte total length, an 8-byte user id, 2-byte packet id, 2-byte command id, 2-byte error and
 * 1 flag byte. Serialize returns the header and body as two segments, encoding Body by BType and
 * compressing it past a size threshold. Deserialize reads the same layout back, decompresses if
 * flagged, and rebuilds Body. Transmit packets are instead kept as raw bytes and re-sent
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alvotia.EasySocket.Common.Net
{
    public class ServicePacket : IPacket
    {
        /// <summary>
        /// The values sit in bits 3 to 5, so they are ORed into the flag byte without shifting.
        /// </summary>
        public enum MessageType
        {
            Request = 0x08,
            Response = 0x10,
            Notify = 0x18
        }

        public enum BodyType
        {
            None = 0,
            Binary = 1,
            Integer = 2,
            String = 3,
            Json = 4,
            Protobuf = 5,
            Boolean = 6,
            Invalid = 7,
        }

        /// <summary>
        /// Flag byte layout: body type in bits 0 to 2, message type in bits 3 to 5, compression in
        /// bit 6. A compressed String Response is 0x40 | 0x10 | 0x03 = 0x53.
        /// </summary>
        public enum Flag
        {
            BodyTypeBits = 0x07,
            MessageTypeBits = 0x38,
            CompressBit = 0x40
        }



        public const int HeadLenLen = 4;
        /// <summary>
        /// 4 length + 8 user id + 2 packet id + 2 command id + 2 error + 1 flag = 19.
        /// </summary>
        public const int BaseHeadLen = 19; // service pkg head length[包括head len 字段  ]
        public const uint CompressThreshold = 1024; // 启用压缩的阀值


        private readonly Protocol _protocol;
        private readonly bool _compress;

        public long UserId;
        public ushort Id;
        public ushort Cmd;
        public ushort Error;
        public BodyType BType = BodyType.Invalid;
        public MessageType MType = MessageType.Request;
        public bool BodyCompress = false;
        /// <summary>
        /// When set, Serialize returns these segments as they are, which is how transmit packets
        /// are re-sent byte for byte.
        /// </summary>
        public List<ArraySegment<byte>> TotalSegmentReq;
        /// <summary>
        /// When set, Serialize treats it as the finished body and does not encode Body again.
        /// </summary>
        public byte[] BodyBuffer;
        public bool HasError {
            get { return Error != 0; }
        }

        public ServicePacket(Protocol protocol, bool compress = true)
        {
            _protocol = protocol;
            _compress = compress;
        }

        public object Body { get; set; }

        public string BodyDesc { get { return Body != null ? Body.ToString() : ""; } }

        public bool Response { get { return MessageType.Response == MType; } }

        public virtual void Deserialize(byte[] buf, int offeset, int size)
        {
            // Fields are read relative to the end of the length prefix, so Id at +8 matches header
            // byte 12 written by Serialize.
            int realoffset = offeset + HeadLenLen; // offset + packet len 占用4个字节

            UserId = NetworkBitConverter.ToInt64(buf, realoffset);
            Id = NetworkBitConverter.ToUint16(buf, realoffset + 8);
            Cmd = NetworkBitConverter.ToUint16(buf, realoffset + 10);
            Error = NetworkBitConverter.ToUint16(buf, realoffset + 12);

            byte flag = buf[realoffset + 14];
            // check body-type & message-type & compress flag
            BType = (BodyType)(flag & (byte)Flag.BodyTypeBits);
            MType = (MessageType)(flag & (byte)Flag.MessageTypeBits);

            // For transmit packets the whole frame, length prefix included, is copied out and body
            // decoding is skipped.
            if (_protocol.IsTransmitPkg() )
            {
                var buffers = new byte[size];
                Buffer.BlockCopy(buf, offeset, buffers, 0, size);
                TotalSegmentReq = new List<ArraySegment<byte>>()
                {
                    new ArraySegment<byte>(buffers)
                };
                return;
            }

            offeset = offeset + BaseHeadLen ;
            // size covers the whole frame, so a 25-byte frame leaves a 6-byte body starting 19
            // bytes in.
            size = size - BaseHeadLen; // pkg.Length 包含了packet len 占用4个字节

            BodyCompress = (flag & (byte)Flag.CompressBit) == (byte)Flag.CompressBit;
            if (BodyCompress)
            {
                try
                {
                    var body = Util.DecompressBytes(buf, offeset, size);
                    DeserializeBody(body, 0, body.Length);
                }
                catch (Exception ex)
                {
                    // A body that fails to decompress or decode is only logged, so the packet
                    // comes through with its header fields and no new Body.
                    Log.GetLogger().InfoFormat("{0} decompress error", ToString());
                    Console.WriteLine(ex);
                }
            }
            else
            {
                DeserializeBody(buf, offeset, size);
            }
        }

        protected void DeserializeBody(byte[] buf, int offset, int size)
        {
            // An empty body returns before Body is reset, so any earlier value is kept.
            if (size == 0) return;
            Body = null;
            switch (BType)
            {
                case BodyType.Protobuf:
                    try
                    {
                        // Protobuf bodies carry no type, so the CLR type is found from the command
                        // and message type.
                        var clrType = _protocol.GuessPacketType(Cmd, MType);
                        Body = Protobuf.Instance.Deserialize(buf, offset, size, clrType);
                    }
                    catch (Exception e)
                    {
                        Log.GetLogger().ErrorFormat("deserialize into {0} failed: {1}", Cmd, e.Message);
                    }
                    break;

                case BodyType.None:
                    Body = null;
                    break;

                case BodyType.Binary:
                    Body = new byte[size];
                    Buffer.BlockCopy(buf, offset, (byte[])Body, 0, size);
                    break;

                case BodyType.Integer:
                    // The byte count picks the width: 2, 4 or 8 bytes become short, int or long;
                    // any other count is only logged.
                    var length = size;
                    if (length == 2)
                        Body = NetworkBitConverter.ToInt16(buf, offset);
                    else if (length == 4)
                        Body = NetworkBitConverter.ToInt32(buf, offset);
                    else if (length == 8)
                        Body = NetworkBitConverter.ToInt64(buf, offset);
                    else Log.GetLogger().Error("invaild Integer type!");
                    break;

                case BodyType.String:
                    Body = System.Text.Encoding.UTF8.GetString(buf, offset, size);
                    break;

                case BodyType.Boolean:
                    // Only the first byte is read, and any nonzero value is true.
                    Body = buf[offset] != 0;
                    break;

                case BodyType.Json:
                    string jsonstring = System.Text.Encoding.UTF8.GetString(buf, offset, size);
                    Body = new JSONObject(jsonstring);
                    break;

                default:
                    // Reached by BodyType.Invalid, the default of BType, so an uncompressed body
                    // of that type throws out of Deserialize.
                    throw new InvalidDataException("invalid service packet body type");
            }
        }

        public virtual List<ArraySegment<byte>> Serialize()
        {
            if (TotalSegmentReq != null) return TotalSegmentReq;
            if (BodyBuffer == null)// 序列化也可以自己处理。
            {
                // Encoding fills BodyBuffer, so a second Serialize call reuses the same bytes.
                BodyBuffer = SerializeBody(out BodyCompress);
            }
            int bodyLength = BodyBuffer.Length; 
            // The length field counts the header too: a 6-byte body gives 25.
            int packetlen = bodyLength + BaseHeadLen;
            byte[] headbuffer = new byte[BaseHeadLen];

            NetworkBitConverter.GetBytes(packetlen, headbuffer, 0);
            NetworkBitConverter.GetBytes(UserId, headbuffer, HeadLenLen);
            NetworkBitConverter.GetBytes(Id, headbuffer, 12);
            NetworkBitConverter.GetBytes(Cmd, headbuffer, 14);
            NetworkBitConverter.GetBytes(Error, headbuffer, 16);
            byte flag = (byte)((byte)BType & (byte)Flag.BodyTypeBits);
            flag |= (byte)MType;
            if (BodyCompress) flag |= (byte)Flag.CompressBit;
            headbuffer[18] = flag;

            // Header and body are separate segments, so the body is not copied into a new buffer.
            return new List<ArraySegment<byte>>(){ new ArraySegment<byte>(headbuffer), new ArraySegment<byte>(BodyBuffer) };
        }

        public byte[] SerializeBody(out bool compress)
        {
            compress = false;

            if (Body == null) return new byte[0] ;

            byte[] bodyBuffer;
            // A byte[] Body is sent as is, whatever BType says.
            if (Body is byte[]) bodyBuffer = (byte[])Body;
            else
            {
                switch (BType)
                {
                    case BodyType.Json:
                        JSONObject json = (JSONObject)Body;
                        string s = json.Print(false);
                        bodyBuffer = System.Text.Encoding.UTF8.GetBytes(s);
                        break;

                    case BodyType.None:
                        bodyBuffer = new byte[0];
                        break;

                    case BodyType.Binary:
                        bodyBuffer = (byte[])Body;
                        break;

                    case BodyType.Integer:
                        if (Body is short)
                        {
                            bodyBuffer = BitConverter.GetBytes((short)Body);
                        }
                        else if (Body is int)
                        {
                            bodyBuffer = BitConverter.GetBytes((int)Body);
                        }
                        else if (Body is long)
                        {
                            bodyBuffer = BitConverter.GetBytes((long)Body);
                        }
                        else
                        {
                            bodyBuffer = new byte[] { 0, 1 };
                        }
                        // The integer bytes are reversed on little-endian machines, so they go out
                        // most significant byte first.
                        if (BitConverter.IsLittleEndian) Array.Reverse(bodyBuffer);
                        break;

                    case BodyType.String:
                        var str = (string)Body;
                        bodyBuffer = str == null ? new byte[0] : System.Text.Encoding.UTF8.GetBytes(str);
                        break;

                    case BodyType.Boolean:
                        byte body = (bool)Body ? (byte)1 : (byte)0;
                        bodyBuffer = new byte[] { body };
                        break;

                    case BodyType.Protobuf:
                        bodyBuffer = Protobuf.Instance.Serialize(Body);
                        break;

                    default:
                        bodyBuffer = new byte[0];
                        break;
                }
            }

            int rawLength = bodyBuffer.Length;
            // Compression needs the packet's compress option and more than 1024 raw bytes, so 1024
            // bytes go out uncompressed and 1025 are compressed.
            compress = _compress && rawLength > CompressThreshold;
            if (compress)
            {
                bodyBuffer = Util.CompressBytes(bodyBuffer, 0, rawLength);
            }
            return bodyBuffer;
        }

        public override string ToString()
        {
            var command = _protocol.Cmd(Cmd);
            return string.Format("[{0}] {1}({2}) U:({3}) E:{4} B:({5})",
                MType, command.FullInfo, Id, UserId, Error, BodyDesc);
        }
    }

    /// <summary>
    /// Packet id choices for a request; None (0) lets CreatePacket take the connection's next id.
    /// </summary>
    public enum PacketOption : ushort
    {
        None = 0
    }
}
