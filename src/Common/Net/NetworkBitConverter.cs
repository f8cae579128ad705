/*
 * Converts integers to and from big-endian (network order) bytes. The array-returning overloads
 * swap with IPAddress.HostToNetworkOrder before calling BitConverter.GetBytes, which gives
 * big-endian bytes on a little-endian host. The buffer-writing overloads and most readers shift
 * bytes explicitly, so they do not depend on host byte order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Alvotia.EasySocket.Common.Net
{
    public static class NetworkBitConverter
    {
        public static byte[] GetBytes(short value)
        {
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
        }

        public static byte[] GetBytes(long value)
        {
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
        }

        public static void GetBytes(ushort value, byte[] buff, int startIndex)
        {
            buff[startIndex++] = (byte) ((value >> 8) & 0xFF);
            buff[startIndex] = (byte) (value & 0xFF);
        }

        public static byte[] GetBytes(int value)
        {
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
        }

        /// <summary>
        /// Example: the value 0x01020304 is written as 01 02 03 04 starting at startIndex, and
        /// ToInt32 reads it back.
        /// </summary>
        public static void GetBytes(int value, byte[] buff, int startIndex)
        {
            buff[startIndex++] = (byte) ((value >> 24) & 0xFF);
            buff[startIndex++] = (byte) ((value >> 16) & 0xFF);
            buff[startIndex++] = (byte) ((value >> 8) & 0xFF);
            buff[startIndex] = (byte) (value & 0xFF);
        }

        public static void GetBytes(long value, byte[] buff, int startIndex)
        {
            buff[startIndex++] = (byte) ((value >> 56) & 0xFF);
            buff[startIndex++] = (byte) ((value >> 48) & 0xFF);
            buff[startIndex++] = (byte) ((value >> 40) & 0xFF);
            buff[startIndex++] = (byte) ((value >> 32) & 0xFF);
            buff[startIndex++] = (byte) ((value >> 24) & 0xFF);
            buff[startIndex++] = (byte) ((value >> 16) & 0xFF);
            buff[startIndex++] = (byte) ((value >> 8) & 0xFF);
            buff[startIndex] = (byte) (value & 0xFF);
        }

        public static short ToInt16(byte[] value, int startIndex)
        {
            // The bytes FF FE give 0xFFFE, which the cast turns into -2.
            return (short) ((value[startIndex++] << 8) | value[startIndex]);
        }

        public static ushort ToUint16(byte[] value, int startIndex)
        {
            return (ushort) ((value[startIndex++] << 8) | value[startIndex]);
        }

        public static uint ToUint32(byte[] value, int startIndex)
        {
            // When the top byte is 0x80 or more, the shifted int is negative, and the unchecked
            // block keeps the uint cast from throwing in a checked build.
            unchecked
            {
                var result = (uint) ((value[startIndex++] << 24) | (value[startIndex++] << 16));
                result |= (uint) ((value[startIndex++] << 8) | value[startIndex]);
                return result;
            }
        }

        public static int ToInt32(byte[] value, int startIndex)
        {
            var result = ((value[startIndex++] << 24) | (value[startIndex++] << 16));
            result |= ((value[startIndex++] << 8) | value[startIndex]);
            return result;
        }

        public static ulong ToUint64(byte[] value, int startIndex)
        {
            // Reinterprets the signed bits, so a negative long becomes a value above
            // long.MaxValue.
            return (ulong) ToInt64(value, startIndex);
        }

        public static long ToInt64(byte[] value, int startIndex)
        {
            // Unlike the shift-based readers, this one reads host-order bytes and swaps them,
            // which gives the same result.
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt64(value, startIndex));
        }

        public static byte[] ConvertToByteArray(IList<ArraySegment<byte>> list)
        {
            // Segments whose Array is null still advance the offset, leaving zeros in their place.
            byte[] result = new byte[list.Sum(asb => asb.Count)];
            int offset = 0;
            foreach (ArraySegment<byte> asb in list)
            {
                if (asb.Array != null) Buffer.BlockCopy(asb.Array, asb.Offset, result, offset, asb.Count);
                offset += asb.Count;
            }
            return result;
        }
    }
}
