/*
 * Builds 64-bit ids from seconds since a start time, a worker id and a rolling sequence.
 * BitsAllocator fixes the layout: one sign bit left at zero, then 31 timestamp bits, 13 worker
 * bits and 19 sequence bits from high to low, with masks and shifts computed once. UidGenerator
 * owns an allocator with that layout and packs the current seconds, its worker id and the next
 * sequence value on each Uid call.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Alvotia.EasySocket.Common
{
    public class BitsAllocator
    {
        /// <summary>
        /// 31 + 13 + 19 + 1 = 64, the width of a long.
        /// </summary>
        public const int TotalBits = UidGenerator.TimestampBits + UidGenerator.WorkerIdBits + UidGenerator.SequenceBits + 1;

        private readonly int _timestampBits;
        private readonly int _signBits = 1;
        private readonly int _workerIdBits;
        private readonly int _sequenceBits;

        private readonly long _maxDeltaSeconds;
        private readonly long _maxWorkerId;
        private readonly long _maxSequence;

        private readonly int _timestampShift;
        private readonly int _workerIdShift;

        public BitsAllocator(int timestampBits, int workerIdBits, int sequenceBits)
        {
            // initialize bits
            int totalBits = _signBits + timestampBits + workerIdBits + sequenceBits;
            // Debug.Assert only checks in debug builds; release builds accept any split.
            Debug.Assert(totalBits == TotalBits, "allocate not enough 64 bits");
            this._workerIdBits = workerIdBits;
            this._timestampBits = timestampBits;
            this._sequenceBits = sequenceBits;

            // initialize max value
            this._maxWorkerId = ~(-1L << workerIdBits);
            // ~(-1L << n) is 2^n - 1: 8191 for 13 worker bits, 2147483647 for 31 timestamp bits
            // and 524287 for 19 sequence bits.
            this._maxDeltaSeconds = ~(-1L << timestampBits);
            this._maxSequence = ~(-1L << sequenceBits);

            // initialize shift
            this._timestampShift = workerIdBits + sequenceBits;
            // The timestamp field sits above worker and sequence bits (shift 32 here) and the
            // worker above the sequence (shift 19).
            this._workerIdShift = sequenceBits;
        }

        /// <summary>
        /// Allocate bits for UID according to delta seconds & workerId & sequence
        /// <para>跟进时间戳，工作机器ID和序列号生成UID</para>
        /// </summary>
        /// <param name="deltaSeconds"></param>
        /// <param name="workerId"></param>
        /// <param name="sequence"></param>
        /// <returns></returns>
        public long Allocate(long deltaSeconds, long workerId, long sequence)
        {
            // allocate bits for UID
            if (deltaSeconds < 0 || deltaSeconds > _maxDeltaSeconds)
            {
                string msg = string.Format(CultureInfo.InvariantCulture, "deltaSeconds must be between 0 (inclusive) and {0} (exclusive).", _maxDeltaSeconds);
                throw new ArgumentException(msg, "deltaSeconds");
            }
            // Each part is checked against its mask, so no part can spill into a neighbour's bits
            // or the sign bit.
            if (workerId < 0 || workerId > _maxWorkerId)
            {
                string msg = string.Format(CultureInfo.InvariantCulture, "workerId must be between 0 (inclusive) and {0} (exclusive).", _maxWorkerId);
                throw new ArgumentException(msg, "workerId");
            }
            if (sequence < 0 || sequence > _maxSequence)
            {
                string msg = string.Format(CultureInfo.InvariantCulture, "sequence must be between 0 (inclusive) and {0} (exclusive).", _maxSequence);
                throw new ArgumentException(msg, "sequence");
            }

            // concat UID = timestamp + workId + sequence
            return (long)(((ulong)deltaSeconds << _timestampShift) | ((ulong)workerId << _workerIdShift) | (ulong)sequence);
        }

        // ======================================== Getters ========================================
        public int GetSignBits()
        {
            return _signBits;
        }

        public int GetTimestampBits()
        {
            return _timestampBits;
        }

        public int GetWorkerIdBits()
        {
            return _workerIdBits;
        }

        public int GetSequenceBits()
        {
            return _sequenceBits;
        }

        public long GetMaxDeltaSeconds()
        {
            return _maxDeltaSeconds;
        }

        public long GetMaxWorkerId()
        {
            return _maxWorkerId;
        }

        public long GetMaxSequence()
        {
            return _maxSequence;
        }

        public int GetTimestampShift()
        {
            return _timestampShift;
        }

        public int GetWorkerIdShift()
        {
            return _workerIdShift;
        }
    }

    public class UidGenerator
    {
        public const int TimestampBits = 31;
        public const int WorkerIdBits = 13;
        public const int SequenceBits = (sizeof(ulong) * 8) - TimestampBits - WorkerIdBits - 1;//19

        public BitsAllocator BitsAllocator { get; private set; }
        /// <summary>
        /// Default origin for the seconds count; with 31 bits, ids run for about 68 years past it.
        /// </summary>
        private readonly DateTime _startTime = new DateTime(2019, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly int _workerId;
        /// <summary>
        /// Shared by every Uid call, which reads and advances it under lock(this).
        /// </summary>
        private int _sequence;

        public UidGenerator(int workerId)
        {
            // The worker id is not checked here; a value outside 0 to 8191 makes every Uid call
            // throw.
            this._workerId = workerId;
            this.BitsAllocator = new BitsAllocator(TimestampBits, WorkerIdBits, SequenceBits);
        }
        public UidGenerator(int workerId, DateTime time)
        {
            this._workerId = workerId;
            // Unspecified or Local input is converted to UTC so it matches DateTime.UtcNow in Uid.
            this._startTime = time.ToUniversalTime();
            this.BitsAllocator = new BitsAllocator(TimestampBits, WorkerIdBits, SequenceBits);
        }
        public long Uid()
        {
            // Computed before taking the lock; a clock earlier than the start time gives negative
            // seconds, and Allocate then throws ArgumentException.
            long deltaSeconds = (long)(DateTime.UtcNow - _startTime).TotalSeconds;
            long uid;
            lock (this)
            {
                // With deltaSeconds 1, worker 2 and sequence 3 the packed value is (1 << 32) | (2
                // << 19) | 3 = 4296015875.
                uid = BitsAllocator.Allocate(deltaSeconds, this._workerId, this._sequence);
                // The sequence is not tied to the second: it counts 0 to 524287 across all calls
                // and then wraps to 0.
                if (++this._sequence > this.BitsAllocator.GetMaxSequence()) _sequence = 0;
            }
            return uid;
        }

        public long GetDeltaSeconds(long uid)
        {
            // Shifting right by 32 leaves the seconds part, since the sign bit is zero: 4296015875
            // gives 1.
            return uid >> this.BitsAllocator.GetTimestampShift();

        }
    }

}
