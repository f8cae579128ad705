/*
 * Runs callbacks at Unix millisecond times taken from Date.NowTimestamp. Each timer is indexed by
 * id in _timerMap and grouped by expiry in _allTimerByExpire, whose keys stay sorted so the
 * earliest group comes first; both are changed under one lock. The owner must call Check
 * repeatedly: it collects due timers under the lock, reschedules or drops them, and only then runs
 * their callbacks outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Alvotia.EasySocket.Common
{
    public class TimerManager
    {
        private static readonly TimerManager _instance = new TimerManager();
        public static TimerManager Instance => _instance;

        private readonly CycleCounter _timerId = new CycleCounter(1, long.MaxValue);
        /// <summary>
        /// Expiry time to the timers due then, keyed by id; a group is removed as soon as it
        /// empties.
        /// </summary>
        private readonly SortedDictionary<long, Dictionary<long, NTimer>> _allTimerByExpire = new SortedDictionary<long, Dictionary<long, NTimer>>();
        private readonly Dictionary<long, NTimer> _timerMap = new Dictionary<long, NTimer>();


        protected TimerManager()
        {

        }

        private static readonly object Locker = new object();

        public long Now { get { return Date.NowTimestamp; } }

        public long AddDelay(long delayMs, Action action)
        {
            long expireAt = Now + delayMs;
            // Wraps the Action so it fits TimerFunction and ignores both data values.
            return AddAt(expireAt, ((d1, d2) => { action(); }), null, null);
        }

        public long AddDelay(long delayMs, TimerFunction action, object data1 = null, object data2 = null)
        {
            long expireAt = Now + delayMs;
            return AddAt(expireAt, action, data1, data2);
        }

        public long AddAt(long expireAt, TimerFunction cb, object data1 = null, object data2 = null)
        {
            NTimer timer = new NTimer(_timerId.Next, expireAt, cb, data1, data2);
            return AddTimer(timer);
        }

        public long AddRepeatTimer(long startAt, int repeat, long period, TimerFunction action, object data1 = null, object data2 = null)
        {
            if (period == 0)
            {
                Log.GetLogger().ErrorFormat("AddRepeatTimer interval = 0, repeat={0}, timercb={1}", repeat, action.Method.Name);
                return 0;
            }

            // startAt 0 means now; the first firing happens at that moment, not one period later,
            // and Repeat counts that firing.
            long nowTime = startAt == 0 ? Now : startAt;
            NTimer timer = new NTimer(_timerId.Next, repeat, period, nowTime, action, data1, data2);
            return AddTimer(timer);
        }

        public virtual bool IsTimerExist(long timerId)
        {
            lock (Locker)
            {
                return _timerMap.ContainsKey(timerId);
            }
        }

        public virtual bool GetTimer(long timeId, out NTimer timer)
        {
            lock (Locker)
            {
                return _timerMap.TryGetValue(timeId, out timer);
            }
        }

        public virtual bool Remove(long timerId)
        {
            lock (Locker)
            {
                if (_timerMap.TryGetValue(timerId, out NTimer timer))
                {
                    // Both structures are updated so a removed timer can no longer be found or
                    // fire; a timer already collected by a running Check still runs.
                    if (_allTimerByExpire.TryGetValue(timer.ExpireAt, out var sameExpireTimer))
                    {
                        sameExpireTimer.Remove(timerId);
                        if (sameExpireTimer.Count == 0)
                        {
                            _allTimerByExpire.Remove(timer.ExpireAt);
                        }
                    }
                    _timerMap.Remove(timerId);
                    return true;
                }
                return false;
            }
        }

        public virtual void RemoveAll()
        {
            lock (Locker)
            {
                _allTimerByExpire.Clear();
                _timerMap.Clear();
            }

        }

        public virtual void Check()
        {
            List<NTimer> triggerList;
            lock (Locker)
            {
                if (_allTimerByExpire.Count == 0)
                {
                    return;
                }

                triggerList = new List<NTimer>();
                var now = Now;
                while (_allTimerByExpire.Count != 0)
                {
                    // In a SortedDictionary the first element has the smallest key, so groups are
                    // taken in expiry order until one lies in the future.
                    KeyValuePair<long, Dictionary<long, NTimer>> kv = _allTimerByExpire.ElementAt(0);
                    long k = kv.Key;
                    if (k > now)
                    {
                        break;
                    }

                    Dictionary<long, NTimer> sameExpireTimes = kv.Value;
                    foreach (var item in sameExpireTimes)
                    {
                        triggerList.Add(item.Value);
                        // Repeat -1 never ends on its own; otherwise the timer leaves _timerMap
                        // once Triggered reaches Repeat, so Repeat 3 fires three times.
                        if (item.Value.Repeat != -1 && ++item.Value.Triggered == item.Value.Repeat)
                        {
                            _timerMap.Remove(item.Value.Id);
                        }
                        else
                        {
                            // The new expiry may still be due, and then the loop reaches it again
                            // in this same call: period 1000, expiry 0 and now 2500 fire at 0,
                            // 1000 and 2000 (if Repeat allows) and leave the next expiry at 3000.
                            AddNextTimer(item.Value);
                        }
                    }
                    sameExpireTimes.Clear();
                    _allTimerByExpire.Remove(k);
                }
            }

            // Callbacks run after the lock is released, so they can add or remove timers without
            // blocking other threads; a failing callback is written to the console and the rest
            // still run.
            foreach (var cb in triggerList)
            {
                try
                {
                    cb.Callback(cb.Data1, cb.Data2);
                }
                catch (Exception e)
                {
                    Console.WriteLine("timeout callback exception {0}\n{1}", e.Message, e.StackTrace);
                }
            }

        }

        private long AddTimer(NTimer timer)
        {
            lock (Locker)
            {
                _timerMap[timer.Id] = timer;
                if (!_allTimerByExpire.TryGetValue(timer.ExpireAt, out var sameExpireTimes)) _allTimerByExpire[timer.ExpireAt] = sameExpireTimes = new Dictionary<long, NTimer>();
                sameExpireTimes.Add(timer.Id, timer);
            }
            return timer.Id;
        }

        private void AddNextTimer(NTimer timer)
        {
            // Has no lock of its own; Check calls it while holding Locker.
            timer.ExpireAt += timer.Period;
            if (!_allTimerByExpire.TryGetValue(timer.ExpireAt, out var sameExpireTimer)) _allTimerByExpire[timer.ExpireAt] = sameExpireTimer = new Dictionary<long, NTimer>();
            sameExpireTimer.Add(timer.Id, timer);
        }
    }
}
