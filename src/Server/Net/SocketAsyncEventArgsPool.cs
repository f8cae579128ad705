/*
 * A locked LIFO stack of reusable SocketAsyncEventArgs; the constructor capacity only sizes the
 * stack initially.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace Alvotia.EasySocket.Server.Net {
    public class SocketAsyncEventArgsPool {
        private readonly Stack<SocketAsyncEventArgs> _pool;

        public SocketAsyncEventArgsPool(int capacity) {
            _pool = new Stack<SocketAsyncEventArgs>(capacity);
        }

        public int Count {
            get {
                lock (_pool) {
                    return _pool.Count;
                }
            }
        }

        public void Push(SocketAsyncEventArgs item) {
            lock (_pool) {
                _pool.Push(item);
            }
        }

        public SocketAsyncEventArgs Pop() {
            lock (_pool) {
                // Returns null rather than throwing when empty; Count takes the same lock again,
                // which Monitor permits.
                return Count > 0 ? _pool.Pop() : null;
            }
        }
    }
}
