/*
 * Supplies a cached UTC clock and converts between Unix millisecond timestamps, machine local time
 * and a configured server zone. RefreshTime keeps _lastDateTime and _nowTimestamp in step, driven
 * by Environment.TickCount from the static constructor and from the UtcNow and NowTimestamp
 * getters. Server time is the wall clock at UTC plus ServerUtcOffset hours, usually held in a
 * DateTime whose Kind says Utc; ServerNow and LocalNow also add TimestampDiffWithServer
 * milliseconds. SafeAddHours and SafeAddMilliseconds clamp instead of throwing, and the remaining
 * helpers cover day boundaries, text formats, parsing and setting the operating system clock
 * through Kernel32.
 */
using System;
using System.Runtime.InteropServices;

namespace Alvotia.EasySocket.Common
{
    public static class Date
    {
        /// <summary>
        /// 用于获取缓存的UTC时间
        /// </summary>
        private static long _lastTicks;

        /// <summary>
        /// Unix millisecond timestamp of _lastDateTime, written in the same RefreshTime pass.
        /// </summary>
        private static long _nowTimestamp;

        private static DateTime _lastDateTime;


        /// <summary>
        /// 服务器所在的时区,默认东8时区
        /// </summary>
        public static int ServerUtcOffset = 8;

        /// <summary>
        /// Millisecond correction added only by ServerNow() and LocalNow(); UtcNow, NowTimestamp
        /// and the converters ignore it.
        /// </summary>
        public static long TimestampDiffWithServer = 0;

        /// <summary>
        /// DateTime subtraction ignores Kind, so callers shift values to real UTC before
        /// subtracting this epoch.
        /// </summary>
        static readonly DateTime UnixTimestampStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        static Date()
        {
            RefreshTime(Environment.TickCount);
        }

        [DllImport("Kernel32.dll")]
        public static extern bool SetLocalTime(ref SystemTime sysTime);

        /// <summary>
        /// 修改操作系统的时间
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static bool SetLocalTime(DateTime dt)
        {
            bool bl = false;

            // Only the date and whole-second fields are set; wDayOfWeek and wMiliseconds stay 0,
            // dropping any fraction of a second.
            Date.SystemTime st = new Date.SystemTime();
            st.wYear = Convert.ToUInt16(dt.Year);
            st.wMonth = Convert.ToUInt16(dt.Month);
            st.wDay = Convert.ToUInt16(dt.Day);
            st.wHour = Convert.ToUInt16(dt.Hour);
            st.wMinute = Convert.ToUInt16(dt.Minute);
            st.wSecond = Convert.ToUInt16(dt.Second);

            try
            {
                // Without Kernel32 the P/Invoke throws; the exception is logged and false is
                // returned.
                bl = Date.SetLocalTime(ref st);
            }
            catch (Exception e)
            {
                Log.GetLogger().ErrorFormat("SetLocalTime failed:" + e.Message);
            }

            return bl;
        }

        /// <summary>
        /// 缓存UTC时间,避免频繁的读取操作系统时间
        /// </summary>
        public static DateTime UtcNow
        {
            get
            {
                // DateTime.UtcNow is re-read only when Environment.TickCount has moved, so reads
                // within one tick return the same value.
                RefreshTime(Environment.TickCount);
                return _lastDateTime;
            }
        }

        public static long NowTimestamp
        {
            get
            {
                RefreshTime(Environment.TickCount);
                return _nowTimestamp;
            }
        }

        /// <summary>
        /// 转Unix时间戳(毫秒为单位)
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static long UnixTimestamp(this DateTime dateTime)
        {
            return LocalUnixTimestamp(dateTime);
        }

        /// <summary>
        /// 按服务器的时区计算时间戳
        /// </summary>
        /// <param name="serverTime"></param>
        /// <returns></returns>
        private static long ServerUnixTimestamp(DateTime serverTime)
        {
            // Reads serverTime as server wall clock; with offset 8, 08:00 on the epoch day yields
            // 0.
            return (long)SafeAddHours(serverTime, -ServerUtcOffset).Subtract(UnixTimestampStart).TotalMilliseconds;
        }

        /// <summary>
        /// 按本地服务器的时区计算时间戳
        /// </summary>
        /// <param name="localTime"></param>
        /// <returns></returns>
        public static long LocalUnixTimestamp(DateTime localTime)
        {
            // Local and Unspecified values are converted from the machine zone and Utc values are
            // kept; one second past the epoch in UTC gives 1000.
            return (long)localTime.ToUniversalTime().Subtract(UnixTimestampStart).TotalMilliseconds;
        }

        /// <summary>
        /// 安全增加时间的方法
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="hour"></param>
        /// <returns></returns>
        public static DateTime SafeAddHours(this DateTime dateTime, long hour)
        {
            // Checked in ticks before AddHours, which would throw outside the DateTime range;
            // DateTime.MinValue shifted by -8 hours returns DateTime.MinValue.
            long ticks = dateTime.Ticks + hour * TimeSpan.TicksPerHour;
            if (ticks <= DateTime.MinValue.Ticks)
            {
                return DateTime.MinValue;
            }
            else if (ticks >= DateTime.MaxValue.Ticks)
            {
                return DateTime.MaxValue;
            }
            else
            {
                return dateTime.AddHours(hour);
            }
        }

        /// <summary>
        /// 安全增加时间的方法
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="milliseconds"></param>
        /// <returns></returns>
        public static DateTime SafeAddMilliseconds(this DateTime dateTime, long milliseconds)
        {
            long ticks = dateTime.Ticks + milliseconds * TimeSpan.TicksPerMillisecond;
            if (ticks <= DateTime.MinValue.Ticks)
            {
                return DateTime.MinValue;
            }
            else if (ticks >= DateTime.MaxValue.Ticks)
            {
                return DateTime.MaxValue;
            }
            else
            {
                return dateTime.AddMilliseconds(milliseconds);
            }
        }

        /// <summary>
        /// unix时间戳转c#日期
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static DateTime FromUnixTimestamp(long timestamp)
        {
            return ToLocalTime(timestamp);
        }

        /// <summary>
        /// unix时间戳转日期,返回UTC时间
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static DateTime ToUtcTime(long timestamp)
        {
            // Kind is Utc, inherited from the epoch constant; 1000 gives one second past it.
            return UnixTimestampStart.AddMilliseconds(timestamp);
        }

        /// <summary>
        /// unix时间戳转日期,返回本地时间
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static DateTime ToLocalTime(long timestamp)
        {
            return ToUtcTime(timestamp).ToLocalTime();
        }

        /// <summary>
        /// 转换为服务器时间
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static DateTime ToServerTime(long timestamp)
        {
            // Server wall clock still labelled Utc; with offset 8, timestamp 0 gives 08:00 on the
            // epoch day.
            return SafeAddHours(ToUtcTime(timestamp), ServerUtcOffset);
        }

        /// <summary>
        /// 转换为服务器时间
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime ToServerTime(DateTime dateTime)
        {
            return SafeAddHours(dateTime.ToUniversalTime(), ServerUtcOffset);
        }

        /// <summary>
        /// 获取服务器时间
        /// </summary>
        /// <returns></returns>
        public static DateTime ServerNow()
        {
            // Uses DateTime.UtcNow directly, not the cached UtcNow.
            return SafeAddHours(DateTime.UtcNow, ServerUtcOffset).AddMilliseconds(TimestampDiffWithServer);
        }

        /// <summary>
        /// 获取本地时间
        /// </summary>
        /// <returns></returns>
        public static DateTime LocalNow()
        {
            return DateTime.Now.AddMilliseconds(TimestampDiffWithServer);
        }

        /// <summary>
        /// 计算与服务器时间差
        /// </summary>
        /// <param name="timestampDiff"></param>
        /// <returns></returns>
        public static DateTime ServerNow(long timestampDiff)
        {
            return SafeAddHours(DateTime.UtcNow, ServerUtcOffset).AddMilliseconds(timestampDiff);
        }

        /// <summary>
        /// 取某天的零点
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static DateTime DayStart(this DateTime date, int dayoffeset = 0)
        {
            // Keeps Kind and drops the time of day; 13:45 with dayoffeset -1 becomes 00:00 of the
            // previous day.
            DateTime dayStart = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, date.Kind);
            if (dayoffeset != 0)
            {
                return dayStart.AddDays(dayoffeset);
            }
            else
            {
                return dayStart;
            }
        }

        /// <summary>
        /// 格式化时间
        /// </summary>
        /// <param name="t"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string Format(this DateTime t, string format)
        {
            // format is a composite format string, so the value is written as {0}, for example
            // {0:HH:mm}.
            return string.Format(format, t);
        }

        /// <summary>
        /// 按完整格式显式
        /// </summary>
        /// <param name="t"></param>
        /// <param name="ms"></param>
        /// <returns></returns>
        public static string FullFormat(this DateTime t, bool ms = true)
        {
            if (ms)
            {
                return Format(t, "{0:yyyy-MM-dd HH:mm:ss.fff}");
            }
            else
            {
                return Format(t, "{0:yyyy-MM-dd HH:mm:ss}");
            }
        }

        public static string FullFormat2(this DateTime t, bool ms = true)
        {
            if (ms)
            {
                return Format(t, "{0:yyyyMMddHHmmss.fff}");
            }
            else
            {
                return Format(t, "{0:yyyyMMddHHmmss}");
            }
        }

        /// <summary>
        /// 将数据库中的服务器时间转换成本地时间
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static DateTime ReadTimeFromDb(DateTime date)
        {
            //让时间类型带上’Z’ ，告诉程序这是一个UTC时间，然后+hour显示
            date = DateTime.SpecifyKind(date, DateTimeKind.Utc);
            // With offset 8 a stored 08:00 becomes 00:00 UTC before conversion to the machine
            // zone.
            date = date.SafeAddHours(-ServerUtcOffset);
            return date.ToLocalTime();
        }

        /// <summary>
        /// 将 DB的时间 转换为 下发到客户端的时间
        /// </summary>
        /// <param name="dateStr"></param>
        /// <returns></returns>
        public static DateTime ParseTimeToDb(string dateStr)
        {
            DateTime ret = DateTime.MinValue;
            if (!string.IsNullOrEmpty(dateStr))
            {
                // The UTC marker means the text is real UTC; it is removed and the rest parsed
                // with the current culture, and unparseable text throws FormatException.
                bool hasUtcPrefix = dateStr.Contains("UTC");
                if (hasUtcPrefix)
                    dateStr = dateStr.Replace("UTC", "");
                ret = Convert.ToDateTime(dateStr);
                // Only marked text is moved to server wall clock (UTC 00:00 becomes 08:00 at
                // offset 8); unmarked text is taken as server wall clock already. Both come back
                // labelled Utc, and null or empty input gives DateTime.MinValue.
                if (hasUtcPrefix && Date.ServerUtcOffset != 0)
                {
                    ret = ret.SafeAddHours(Date.ServerUtcOffset);
                }
            }
            //写给下游系统的一律是Utc时间
            return DateTime.SpecifyKind(ret, DateTimeKind.Utc);
        }

        public static long ParseToUnixTime(string dateStr)
        {
            if (string.IsNullOrEmpty(dateStr))
            {
                return 0L;
            }

            bool bUtc = dateStr.Contains("UTC");
            if (bUtc)
                dateStr = dateStr.Replace("UTC", "");
            var date = Convert.ToDateTime(dateStr);
            var d = DateTime.SpecifyKind(date, DateTimeKind.Utc);
            if (bUtc && Date.ServerUtcOffset != 0)
            {
                d = date.SafeAddHours(Date.ServerUtcOffset);
            }
            // ServerUnixTimestamp removes the offset again: at offset 8, marked midnight on the
            // epoch day and unmarked 08:00 both give 0; empty input gives 0 as well.
            return ServerUnixTimestamp(d);
        }

        /// <summary>
        /// 指定日期的新时间
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="dayoffeset"></param>
        /// <param name="hour"></param>
        /// <param name="mimute"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        public static DateTime GetNewTime(this DateTime dateTime, int dayoffeset, int hour, int mimute, int second)
        {
            DateTime d1 = DayStart(dateTime, dayoffeset);
            // Hour, minute and second replace midnight of the shifted day; out-of-range values
            // throw from the DateTime constructor.
            return new DateTime(d1.Year, d1.Month, d1.Day, hour, mimute, second, dateTime.Kind);
        }

        /// <summary>
        /// 判断是否是同一天
        /// </summary>
        /// <param name="data1"></param>
        /// <param name="data2"></param>
        /// <returns></returns>
        public static bool IsSameDay(long data1, long data2)
        {
            // Both sides become machine local time first, so the answer depends on the zone: at
            // UTC+8, 0 and 57600000 fall on different days.
            DateTime dt1 = Date.FromUnixTimestamp(data1);
            DateTime dt2 = Date.FromUnixTimestamp(data2);
            return dt1.Date == dt2.Date;
        }

        /// <summary>
        /// 判断是否是同一天
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        public static bool IsSameDay(DateTime d1, DateTime d2, long testDaySeconds = 0)
        {
            // A nonzero testDaySeconds swaps calendar days for fixed buckets counted from the Unix
            // epoch in UTC; with 60, timestamps 59999 and 60000 fall in buckets 0 and 1.
            if (testDaySeconds != 0)
            {
                testDaySeconds = testDaySeconds * 1000;
                return ((d1.UnixTimestamp()) / testDaySeconds) == ((d2.UnixTimestamp()) / testDaySeconds);
            }
            return d1.Date == d2.Date;
        }

        public static bool IsSameDayWithOffset(DateTime d1, DateTime d2, long offsetZero)
        {
            // Times whose milliseconds since year one do not exceed offsetZero return false,
            // keeping the subtraction below above DateTime.MinValue.
            if (d1.Ticks / TimeSpan.TicksPerMillisecond <= offsetZero || d2.Ticks / TimeSpan.TicksPerMillisecond <= offsetZero)
                return false;
            // Shifting back by offsetZero moves the day boundary; with 18000000 (5 hours), 04:59
            // belongs to the previous day and 05:00 to the current one.
            return d1.AddMilliseconds(-offsetZero).Date == d2.AddMilliseconds(-offsetZero).Date;
        }

        public static string GetLogTime()
        {
            string s = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
            // zzz gives an offset such as +08:00; removing the third character from the end drops
            // its colon, giving +0800.
            return s.Remove(s.Length - 3, 1);
        }

        /// <summary>
        /// 两个时间戳相差天数
        /// </summary>
        /// <param name="registerTime"></param>
        /// <param name="now"></param>
        /// <returns></returns>
        public static int DateDiff(long registerTime, long now)
        {
            // Round-tripping through the current culture's short date text strips the time of day.
            DateTime registerD = Convert.ToDateTime(ToUtcTime(registerTime).ToShortDateString());
            DateTime nowD = Convert.ToDateTime(ToUtcTime(now).ToShortDateString());
            TimeSpan s = nowD.Subtract(registerD);
            // Counts calendar days of the UTC dates: 0 and 172799999 (the next day at
            // 23:59:59.999) give 1.
            return s.Days;
        }

        private static void RefreshTime(long ticks)
        {
            if (ticks != _lastTicks)
            {
                _lastTicks = ticks;
                _lastDateTime = DateTime.UtcNow;
                _nowTimestamp = UnixTimestamp(_lastDateTime);
            }
        }
        /// <summary>
        /// Eight 16-bit fields in Win32 SYSTEMTIME order; the P/Invoke depends on this sequential
        /// layout, so fields must not be reordered.
        /// </summary>
        public struct SystemTime
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMiliseconds;
        }
    }
}
