/*
 * A FIFO queue of connection/packet pairs, locked on the queue for every operation. Capacity is
 * only read by IsFull, and Enqueue accepts items past it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Alvotia.EasySocket.Server.Net {
    public class ShmPacket {
        public AsyncServiceConnection Connection;
        public Common.Net.ServicePacket Packet;

        public ShmPacket(AsyncServiceConnection connection, Common.Net.ServicePacket packet) {
            Connection = connection;
            Packet = packet;
        }
    }

    public class ShmPacketPool {
        private readonly Queue<ShmPacket> _pool;

        public int Capacity { get; set; }

        public ShmPacketPool(int capacity) {
            Capacity = capacity;
            _pool = new Queue<ShmPacket>();
        }

        public void Enqueue(AsyncServiceConnection item, Common.Net.ServicePacket packet) {
            lock (_pool) {
                _pool.Enqueue(new ShmPacket(item, packet));
            }
        }

        public bool IsFull() {
            lock (_pool) {
                // True once Count reaches Capacity, so a Capacity of 0 always reports full.
                return _pool.Count >= Capacity;
            }
        }

        public bool IsEmpty() {
            lock (_pool) {
                return !_pool.Any();
            }
        }

        public int Count {
            get {
                lock (_pool) {
                    return _pool.Count;
                }
            }
        }

        public ShmPacket Dequeue() {
            lock (_pool) {
                // Queue.Dequeue throws InvalidOperationException when empty, and another thread
                // may dequeue between an IsEmpty check and this call.
                return _pool.Dequeue();
            }
        }

        public void Clear() {
            lock (_pool) {
                _pool.Clear();
            }
        }
    }
}
