/*
 * Wraps the protobuf-net non-generic serializer behind one shared instance, adding byte array and
 * hex string forms; every overload ends in the two Stream methods.
 */
using System;
using System.IO;

namespace Alvotia.EasySocket.Common
{
    public class Protobuf
    {
        private static Protobuf _instance = new Protobuf();

        public static Protobuf Instance
        {
            get { return _instance; }
        }

        public object Deserialize(Stream source, Type type)
        {
            return ProtoBuf.Serializer.NonGeneric.Deserialize(type, source);
        }

        public void Serialize(Stream dest, object instance)
        {
            ProtoBuf.Serializer.NonGeneric.Serialize(dest, instance);
        }

        public object Deserialize(byte[] source, int index, int count, Type type)
        {
            // Only count bytes starting at index are read, so a message can be decoded from inside
            // a larger buffer.
            using (MemoryStream mem = new MemoryStream(source, index, count))
            {
                return this.Deserialize(mem, type);
            }
        }

        public object Deserialize(byte[] source, Type type)
        {
            using (MemoryStream mem = new MemoryStream(source))
            {
                return this.Deserialize(mem, type);
            }
        }

        public byte[] Serialize(object instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                this.Serialize(ms, instance);
                ms.Seek(0, SeekOrigin.Begin);
                return ms.ToArray();
            }
        }

        public T Deserialize<T>(byte[] source)
        {
            // A null array is read as an empty stream instead of failing in the MemoryStream
            // constructor.
            using (MemoryStream mem = source != null ? new MemoryStream(source) : new MemoryStream())
            {
                return (T)this.Deserialize(mem, typeof(T));
            }
        }

        public T DeserializeFromHexString<T>(string source)
        {
            // Spaces are ignored and each pair of hex digits becomes one byte.
            byte[] sourceByte = StringUtils.StrToHexByte(source);
            return this.Deserialize<T>(sourceByte);
        }

        public string SerializeToHexString(object instance)
        {
            byte[] data = this.Serialize(instance);
            // Each byte becomes two uppercase hex digits, so the text is twice the serialized
            // length.
            return StringUtils.ByteToHexStr(data);
        }
    }
}
