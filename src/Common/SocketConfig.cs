/*
 * Holds shared sizes, packet length limits and time conversions for the socket code, and the
 * delegate signature timers call back with.
 */
using System;

namespace Alvotia.EasySocket.Common
{
    public static class Constant
    {
        public const int CachedPkgBufferSize= 8192;
        public const int ReceiveBuffSize = 8192;
        public const int PacketHeadLenLen = 4;// 包长度的大小
        public const int PacketMinLen = 17; //暂时17  uid 8 + type 4 + pid 4 + flag 1
        /// <summary>
        /// 20 × 1024 × 1024 = 20,971,520 bytes.
        /// </summary>
        public const int PacketMaxLen = 20 * 1024 * 1024;
        public const long HourMilliseconds = 3600000L; // 1小时毫秒数
        public const long MillisecondTicks = TimeSpan.TicksPerMillisecond;
        /// <summary>
        /// 3600 seconds × 10,000,000 ticks per second = 36,000,000,000.
        /// </summary>
        public const long HourTicks = 36000000000L; // 1小时的tick数,不受DST和闰秒影响
        public const long DayMilliseconds = 24 * HourMilliseconds;      // 1天毫秒数
        public const int Mtu = 1460;//1500
        public const int MaxCachePlayerPkg = 20;
        public const string Version = "1.000";
    }
    /// <summary>
    /// 定义timer的回调函数签名
    /// </summary>
    /// <param name="data1">传入的数据</param>
    public delegate void TimerFunction(object data1, object data2);
}
