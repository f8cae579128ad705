using System.Net.Sockets;

namespace Alvotia.EasySocket.Server.Net {
    /// <summary>
    /// One block of totalBytes bytes cut into equal slices of bufferSize; each SetBuffer hands the
    /// next slice to a SocketAsyncEventArgs.
    /// </summary>
    public class BufferManager {
        private readonly byte[] _buffer;
        private readonly int _bufferSize;
        private int _currentIndex;

        public BufferManager(int totalBytes, int bufferSize) {
            _buffer = new byte[totalBytes];
            _bufferSize = bufferSize;
        }

        /// <summary>
        /// Returns false, leaving args without a buffer, once every slice is handed out.
        /// </summary>
        public bool SetBuffer(SocketAsyncEventArgs args) {
            if (_buffer.Length - _bufferSize < _currentIndex) return false;
            args.SetBuffer(_buffer, _currentIndex, _bufferSize);
            _currentIndex += _bufferSize;
            return true;
        }
    }
}
