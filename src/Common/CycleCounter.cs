/*
 * Hands out numbers from min up to max, then wraps back to min. Each read of Next returns the
 * current value and advances it under a lock on the instance, so min 1 and max 3 give 1, 2, 3, 1.
 */
using System;

namespace Alvotia.EasySocket.Common
{
    /// <summary>
    /// 循环计数器
    /// </summary>
    public class CycleCounter
    {
        private readonly long _min;
        private readonly long _max;
        private long _current;

        public CycleCounter(long min = 0, long max = Int64.MaxValue)
        {
            _min = min;
            _max = max;
            _current = _min;
        }

        public long Next
        {
            get
            {
                lock (this)
                {
                    var next = _current;
                    if (_current >= _max)
                        _current = _min;
                    else
                        ++_current;
                    return next;
                }
            }
        }

        public void Reset()
        {
            _current = _min;
        }
    }
}
