/*
 * Wraps a TCP socket with asynchronous receive and send loops for length-prefixed packets.
 * OnReceived cuts incoming bytes into whole packets, keeping partial data across reads in
 * CachePkgBuffer, and hands each complete packet, prefix included, to the subclass's
 * OnPacketReceived. Outgoing packets go out one at a time: CurSendpacket marks the one in flight,
 * later ones wait in SendPacketQueue, and OnSend starts the next once every byte of the current
 * one is written. Sends and teardown lock on the connection object itself. Every socket failure is
 * routed to CloseSocket, which stops the connection and raises OnDisconnectedHandler. Start must
 * be called once the socket is connected for receiving to begin.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Alvotia.EasySocket.Common.Net
{
    public abstract class Connection : IConnection
    {
        public long Id;
        public bool IsLocalSocket;

        protected ISocketListener Listener;
        public Socket Socket;
        public string Alias;

        /// <summary>
        /// The first field counts the bytes of the current partial packet already in
        /// CachePkgBuffer. The second holds that packet's full length once its prefix is read. Both
        /// are 0 between packets.
        /// </summary>
        private int _cachedReceivedLen = 0;
        private int _cachedPkgExpectedLen = 0;

        private readonly int HeadLenSize = Constant.PacketHeadLenLen;
        protected readonly CycleCounter _counter = new CycleCounter(1, 0xFFFF);

        /// <summary>
        /// GetPacketLen checks each length prefix against these bounds; a length outside them ends
        /// up closing the connection.
        /// </summary>
        public int PacketMinLen = Constant.PacketMinLen;

        public int PacketMaxLen = Constant.PacketMaxLen;

        public int ReceiveBuffSize = Constant.ReceiveBuffSize;

        /// <summary>
        /// CachePkgBuffer holds one partial packet and grows past ReceiveBuffSize only for a larger
        /// packet. TempBuffer is the target of every BeginReceive.
        /// </summary>
        protected byte[] CachePkgBuffer;
        protected byte[] TempBuffer;

        protected Queue<IPacket> SendPacketQueue = new Queue<IPacket>();
        protected Queue<IPacket> ReceivedQueue = new Queue<IPacket>();

        protected IPacket CurSendpacket;

        public EndPoint Remote { get; protected set; }
        public EndPoint Local { get; protected set; }

        public ushort CurrentPkgId => (ushort) _counter.Next;

        public DateTime ConnectAt { get; protected set; }

        public DateTime LastReceiveAt { get; private set; }

        public event DisconnectedHandler OnDisconnectedHandler;

        public string RemoteEndPoint => Remote == null ? "" : Remote.ToString();

        public object UserData { get; set; }

        protected Connection(Socket socket, ISocketListener socketListener)
        {
            if (socketListener == null || socket == null)
                throw new Exception("Create connection instance error, Listener is null!");
            Socket = socket;
            Listener = socketListener;
            CachePkgBuffer = new byte[ReceiveBuffSize];
            Remote = socket.RemoteEndPoint;
            Local = socket.LocalEndPoint;
            Alias = string.Format("remote:{0}|local:{1}", Remote != null ? Remote.ToString() : "",
                Local != null ? Local.ToString() : "");
        }

        /// <summary>
        /// Refreshes the endpoints and alias from the socket, because a reused connection may have
        /// been given a new socket after construction.
        /// </summary>
        public void InitData()
        {
            ConnectAt = DateTime.UtcNow;
            Remote = Socket.RemoteEndPoint;
            Local = Socket.LocalEndPoint;
            Alias = string.Format("remote:{0}|local:{1}", Remote, Local);
            // Disables Nagle's algorithm so that small packets go out without waiting to be
            // coalesced.
            Socket.NoDelay = true;
        }

        public virtual void Start()
        {
            if (Socket == null)
                return;

            InitData();

            TempBuffer = new byte[ReceiveBuffSize];

            StartReceive();
        }

        public void Close()
        {
            // Close reports the disconnect to the listener through Stop but, unlike CloseSocket,
            // does not raise OnDisconnectedHandler. The nested lock taken in Stop is reentrant for
            // the same thread.
            lock (this)
            {
                Stop();
            }
        }

        public bool IsConnected => Socket != null && Socket.Connected;

        public bool IsAuthed { get; private set; }

        /// <summary>
        /// Packets queued before this call are held back by SendPacketsFromPool; marking the
        /// connection as authed starts sending the first of them.
        /// </summary>
        public void Authed()
        {
            lock (this)
            {
                IsAuthed = true;
                SendPacketsFromPool();
            }
        }

        /// <summary>
        /// Only one packet is written at a time. If one is in flight, the new packet is queued,
        /// true is returned, and OnSend picks it up later. The method returns false only when the
        /// socket is gone.
        /// </summary>
        public bool SendAsync(IPacket packet)
        {
            lock (this)
            {
                if (Socket == null)
                    return false;

                if (CurSendpacket != null)
                {
                    SendPacketQueue.Enqueue(packet);
                    return true;
                }

                // When older packets are waiting, the new one joins the back and the oldest goes
                // first, so send order is kept.
                if (SendPacketQueue.Count > 0)
                {
                    SendPacketQueue.Enqueue(packet);
                    packet = SendPacketQueue.Dequeue();
                }

                CurSendpacket = packet;
                Log.GetLogger().InfoFormat("{0} {1}", Alias, packet.ToString());

                SendAsync(packet.Serialize());
            }
            return true;
        }

        /// <summary>
        /// Flattens the segments into one array for the single-buffer BeginSend. The SendBuffer
        /// state lets OnSend resume after a partial write.
        /// </summary>
        public virtual void SendAsync(List<ArraySegment<byte>> bufferList)
        {
            try
            {
                byte[] bytes = NetworkBitConverter.ConvertToByteArray(bufferList);
                Socket.BeginSend(bytes, 0, bytes.Length, SocketFlags.None, OnSend, new SendBuffer(bytes));
            }
            catch (Exception e)
            {
                Listener.OnException(this, e);
                CloseSocket(e);
            }
        }

        /// <summary>
        /// The first block finishes a packet left over from earlier reads: it completes a split
        /// length prefix if needed, then copies as much body as the chunk holds. The loop after it
        /// takes whole packets straight from buff and caches any incomplete tail.
        /// </summary>
        public void OnReceived(byte[] buff, int offset, int size)
        {
            LastReceiveAt = DateTime.UtcNow;

            if (_cachedReceivedLen > 0)
            {
                if (_cachedReceivedLen < HeadLenSize)
                {
                    int copy_len = Math.Min(HeadLenSize - _cachedReceivedLen, size);

                    Buffer.BlockCopy(buff, offset, CachePkgBuffer, _cachedReceivedLen, copy_len);
                    size -= copy_len;
                    offset += copy_len;
                    _cachedReceivedLen += copy_len;
                }

                if (_cachedReceivedLen == HeadLenSize)
                {
                    _cachedPkgExpectedLen = GetPacketLen(CachePkgBuffer, 0, HeadLenSize);

                    // A packet longer than the cache gets a larger buffer, and the bytes already
                    // cached are carried over into it.
                    if (_cachedPkgExpectedLen > CachePkgBuffer.Length)
                    {
                        var tmp = new byte[_cachedPkgExpectedLen];
                        Buffer.BlockCopy(CachePkgBuffer, 0, tmp, 0, _cachedReceivedLen);
                        CachePkgBuffer = tmp;
                    }
                }

                if (size > 0)
                {
                    // Copies at most the bytes still missing, so any extra bytes in the chunk are
                    // left for the loop below.
                    int copy_len = Math.Min(_cachedPkgExpectedLen - _cachedReceivedLen, size);

                    Buffer.BlockCopy(buff, offset, CachePkgBuffer, _cachedReceivedLen, copy_len);
                    size -= copy_len;
                    offset += copy_len;
                    _cachedReceivedLen += copy_len;
                }

                if (_cachedReceivedLen == _cachedPkgExpectedLen)
                {
                    OnPacketReceived(CachePkgBuffer, 0, _cachedPkgExpectedLen);
                    _cachedReceivedLen = 0;
                    _cachedPkgExpectedLen = 0;
                    // Shrinks the cache back after an oversized packet so the larger buffer is
                    // released.
                    if (CachePkgBuffer.Length > ReceiveBuffSize)
                        CachePkgBuffer = new byte[ReceiveBuffSize];
                }
            }

            while (size > 0)
            {
                if (size < HeadLenSize)
                {
                    Buffer.BlockCopy(buff, offset, CachePkgBuffer, _cachedReceivedLen, size);
                    _cachedReceivedLen = size;
                    return;
                }

                // Example: a 30-byte chunk whose prefix gives 20 delivers bytes 0 to 19, then
                // continues with offset 20 and size 10. If those 10 bytes hold a prefix giving 16,
                // they are cached, and the next chunk completes the packet.
                _cachedPkgExpectedLen = GetPacketLen(buff, offset, size);

                if (size >= _cachedPkgExpectedLen)
                {
                    OnPacketReceived(buff, offset, _cachedPkgExpectedLen);
                    size -= _cachedPkgExpectedLen;
                    offset += _cachedPkgExpectedLen;
                }
                else
                {
                    if (_cachedPkgExpectedLen > CachePkgBuffer.Length)
                        CachePkgBuffer = new byte[_cachedPkgExpectedLen];

                    Buffer.BlockCopy(buff, offset, CachePkgBuffer, 0, size);
                    _cachedReceivedLen = size;
                    size = 0;
                }
            }
        }

        /// <summary>
        /// Reads four bytes big-endian as the whole packet length. An out-of-range value throws,
        /// and OnReceive catches that and closes the connection.
        /// </summary>
        protected virtual int GetPacketLen(byte[] data, int offset, int size)
        {
            const string format = "packet length 0X{0:X8} invaild, must be [0X{1:X8}, 0X{2:X8}]";

            int packet_len = NetworkBitConverter.ToInt32(data, offset);

            if (packet_len < PacketMinLen || packet_len > PacketMaxLen)
            {
                throw new ApplicationException(string.Format(format, packet_len, Constant.PacketMinLen, Constant.PacketMaxLen));
            }

            return packet_len;
        }

        public abstract void OnPacketReceived(byte[] data, int offset, int size);

        protected void SendPacketsFromPool()
        {
            lock (this)
            {
                if (!IsAuthed)
                    return;

                // Skips when the socket is gone or a packet is still in flight; otherwise sends the
                // next queued packet.
                if (Socket == null || !Socket.Connected || CurSendpacket != null)
                    return;

                if (SendPacketQueue.Count == 0)
                    return;

                CurSendpacket = SendPacketQueue.Dequeue();
                Log.GetLogger().InfoFormat("{0} {1}", Alias, CurSendpacket.ToString());

                SendAsync(CurSendpacket.Serialize());
            }
        }

        #region Private Methods

        /// <summary>
        /// Socket is nulled before notifying, so a second Stop does not notify twice. Queued,
        /// unsent packets are dropped. The state changes under the lock that SendAsync takes; the
        /// listener is told outside it.
        /// </summary>
        protected virtual void Stop()
        {
            Socket socket;
            lock (this)
            {
                socket = Socket;
                Socket = null;
                IsAuthed = false;
                CurSendpacket = null;
                _cachedReceivedLen = 0;
                _cachedPkgExpectedLen = 0;
                SendPacketQueue.Clear();
                ReceivedQueue.Clear();
            }
            if (socket != null)
            {
                socket.Close();
                Listener.OnDisconnected(this);
            }
        }

        /// <summary>
        /// Does nothing once the socket is gone, so a late failure does not report the disconnect
        /// again.
        /// </summary>
        protected void CloseSocket(Exception exception = null)
        {
            if (Socket == null)
                return;
            Stop();
            if (OnDisconnectedHandler != null)
            {
                OnDisconnectedHandler(this);
            }
        }

        private class SendBuffer
        {
            public readonly byte[] Data;
            public int Size;
            public int Position;

            public SendBuffer(byte[] data)
            {
                Data = data;
                Size = data.Length;
                Position = 0;
            }
        }

        /// <summary>
        /// EndSend may report fewer bytes than were asked for. In that case the rest is sent from
        /// Position with a reduced Size. Only when everything is written is the packet reported as
        /// sent and the next queued one started.
        /// </summary>
        private void OnSend(IAsyncResult result)
        {
            try
            {
                var sendBuffer = (SendBuffer) result.AsyncState;
                int len = Socket.EndSend(result);
                if (len != sendBuffer.Size)
                {
                    sendBuffer.Position += len;
                    sendBuffer.Size -= len;
                    Socket.BeginSend(sendBuffer.Data, sendBuffer.Position, sendBuffer.Size, SocketFlags.None, OnSend,
                        sendBuffer);
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure that completes after the connection was already stopped is dropped
                // without notifying the listener.
                if (Socket == null)
                    return;
                Listener.OnSendCallback(this, CurSendpacket, false);
                Listener.OnException(this, ex);
                CloseSocket(ex);
                return;
            }
            lock (this)
            {
                Listener.OnSendCallback(this, CurSendpacket, true);
                CurSendpacket = null;
                SendPacketsFromPool();
            }
        }

        // 接收
        private void StartReceive()
        {
            try
            {
                if (Socket == null || !Socket.Connected)
                    return;
                // The socket itself is passed as state, so OnReceive ends the read on the socket
                // that began it.
                Socket.BeginReceive(TempBuffer, 0, TempBuffer.Length, SocketFlags.None, OnReceive, Socket);
            }
            catch (Exception ex)
            {
                Listener.OnException(this, ex);
                CloseSocket(ex);
            }
        }

        private void OnReceive(IAsyncResult result)
        {
            try
            {
                // Stop sets Socket to null, so a read that completes after teardown is ignored.
                if (Socket == null)
                    return;
                var socket = (Socket) result.AsyncState;
                int len = socket.EndReceive(result);
                // 链接关闭
                if (len == 0)
                {
                    // A zero-byte read where Poll reports readable and nothing is available means
                    // the peer closed the connection; otherwise reading resumes.
                    if (socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0)
                    {
                        CloseSocket(null);
                        return;
                    }
                    else
                    {
                        // 继续接收
                        StartReceive();
                        return;
                    }
                }
                OnReceived(TempBuffer, 0, len);
                // The next read starts only after this chunk is parsed, so OnReceived does not run
                // twice at once for one connection.
                StartReceive();
            }
            catch (Exception ex)
            {
                // Any receive or parse failure, including a bad length prefix, is reported to the
                // listener and closes the connection.
                Listener.OnException(this, ex);
                CloseSocket(ex);
            }
        }

        #endregion
    }
}
