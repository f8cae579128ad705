/*
 * Keeps at most one TimerManager timer per caller-chosen integer kind, so scheduling a kind again
 * cancels its previous timer first. The map from kind to timer id is guarded by locking this
 * instance. Release or Dispose cancels every timer still recorded.
 */
using System;
using System.Collections.Generic;

namespace Alvotia.EasySocket.Common
{
    public class UserTimer : IDisposable
    {
        /// <summary>
        /// Maps kind to TimerManager id; an entry stays after its timer fires, so presence here
        /// does not mean the timer is still pending.
        /// </summary>
        private readonly Dictionary<int, long> _allTimers;

        public UserTimer()
        {
            _allTimers = new Dictionary<int, long>();
        }

        /// <summary>
        /// Cancels all timers of this instance through Release.
        /// </summary>
        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }

        public bool AddDelay(int kind, long delayMs, TimerFunction action, object data1 = null, object data2 = null)
        {
            lock (this)
            {
                long id;
                // Cancels the old timer of this kind before scheduling, so a repeated call
                // reschedules rather than stacking; e.g. AddDelay(1, 500, f) then AddDelay(1, 200,
                // g) leaves only g pending.
                if (_allTimers.TryGetValue(kind, out id))
                {
                    TimerManager.Instance.Remove(id);
                }
                id = TimerManager.Instance.AddDelay(delayMs, action, data1, data2);
                _allTimers[kind] = id;
                return true;
            }
        }

        /// <summary>
        /// Same steps and result as AddDelay.
        /// </summary>
        public bool AddTimerDelay(int kind, long msDelay, TimerFunction action, object data1 = null, object data2 = null)
        {
            lock (this)
            {
                long id;
                if (_allTimers.TryGetValue(kind, out id))
                {
                    TimerManager.Instance.Remove(id);
                }
                id = TimerManager.Instance.AddDelay(msDelay, action, data1, data2);
                _allTimers[kind] = id;
            }
            return true;
        }

        public bool AddRepeatTimer(int kind, long startAt, int repeat, long interval, TimerFunction action, object data1 = null, object data2 = null)
        {
            lock (this)
            {
                // Checked before the old timer is removed, so a rejected call returns false and
                // leaves any existing timer of this kind running.
                if (interval == 0)
                {
                    Log.GetLogger().ErrorFormat("AddRepeatTimer interval = 0, kind={0}, timercb={1}", kind, action.Method.Name);
                    return false;
                }
                long id;
                if (_allTimers.TryGetValue(kind, out id))
                {
                    TimerManager.Instance.Remove(id);
                }
                id = TimerManager.Instance.AddRepeatTimer(startAt, repeat, interval, action, data1, data2);
                _allTimers[kind] = id;
            }
            return true;
        }

        public bool AddTimerAt(int kind, long at, TimerFunction action, object data1 = null, object data2 = null)
        {
            lock (this)
            {
                long id;
                if (_allTimers.TryGetValue(kind, out id))
                {
                    TimerManager.Instance.Remove(id);
                }
                id = TimerManager.Instance.AddAt(at, action, data1, data2);
                _allTimers[kind] = id;
            }
            return true;
        }

        public bool IsTimerExist(int kind)
        {
            lock (this)
            {
                long id;
                if (_allTimers.TryGetValue(kind, out id))
                {
                    // Asks TimerManager, because the stored id may belong to a timer that already
                    // fired or was removed elsewhere.
                    return TimerManager.Instance.IsTimerExist(id);
                }
                return false;
            }
        }

        public void RemoveTimerOfKind(int kind)
        {
            lock (this)
            {
                long id;
                if (_allTimers.TryGetValue(kind, out id))
                {
                    TimerManager.Instance.Remove(id);
                    _allTimers.Remove(kind);
                }
            }
        }

        public void Release()
        {
            lock (this)
            {
                // Cancels every recorded id, then clears the map so later calls start empty.
                foreach (var item in _allTimers)
                    TimerManager.Instance.Remove(item.Value);
                _allTimers.Clear();
            }
        }
    }
}
