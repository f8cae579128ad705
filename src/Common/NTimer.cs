/*
 * Holds one scheduled callback for TimerManager: its id, expiry as a Unix millisecond timestamp,
 * period, allowed and completed firings, and the two values handed to the callback.
 */
namespace Alvotia.EasySocket.Common
{
    public class NTimer
    {
        public long Id;
        public long ExpireAt;
        public long Period;
        public int Repeat;
        public int Triggered;
        public TimerFunction Callback;
        public readonly object Data1;
        public readonly object Data2;

        public NTimer()
        {

        }

        public NTimer(long id, long expireAt, TimerFunction cb, object data1, object data2)
        {
            Id = id;
            ExpireAt = expireAt;
            Callback = cb;
            Data1 = data1;
            Data2 = data2;
            // One-shot: Check drops the timer after its first firing.
            Repeat = 1;
            Triggered = 0;
        }

        public NTimer(long id, int repeatTimes, long period, long expireAt, TimerFunction cb, object data1, object data2)
        {
            Id = id;
            Callback = cb;
            Repeat = repeatTimes;
            Period = period;
            Data1 = data1;
            Data2 = data2;
            ExpireAt = expireAt;
            Triggered = 0;
        }
    }
}
