/*
 * Drives a socket with two SocketAsyncEventArgs: one for receiving, re-armed after every read, and
 * one reused for each send. Completions arrive in OnIoCompleted, which routes them to
 * ProcessReceive or ProcessSend. A socket error, a zero-byte read or an exception shuts down
 * sending and closes the socket. Received bytes go to the base OnReceived before the next read is
 * queued. A finished send notifies the listener and then pulls the next packet via
 * SendPacketsFromPool. InitSocketAsyncEventArgs must run before Start or SendAsync.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Common.Net;

namespace Alvotia.EasySocket.Server.Net {
    public class AsyncServiceConnection : ServiceConnection {
        /// <summary>
        /// ConnectionManager treats a null ServerInfo as an ordinary client and a non-null one as a
        /// registered server.
        /// </summary>
        public ServerLoadInfo ServerInfo = null;

        public AsyncServiceConnection(Socket socket, ISocketListener socketListener, Dispatcher dispatcher)
            : base(socket, socketListener, dispatcher) { }

        public SocketAsyncEventArgs SaeSend { get; private set; }

        public SocketAsyncEventArgs SaeReceive { get; private set; }

        public void InitSocketAsyncEventArgs(SocketAsyncEventArgs readArgs,
                                             SocketAsyncEventArgs writeArgs) {
            lock (this) {
                SaeReceive = readArgs;
                SaeReceive.UserToken = this;
                // Calling this again with the same args would subscribe OnIoCompleted a second
                // time, so each completion would be handled twice.
                SaeReceive.Completed += OnIoCompleted;
                SaeSend = writeArgs;
                SaeSend.UserToken = this;
                SaeSend.Completed += OnIoCompleted;
            }
        }

        /// <summary>
        /// Runs on an I/O completion thread. Exceptions are logged here rather than rethrown, and
        /// close the connection.
        /// </summary>
        public void OnIoCompleted(object sender, SocketAsyncEventArgs e) {
            try {
                switch (e.LastOperation) {
                case SocketAsyncOperation.Receive:
                    ProcessReceive(e);
                    break;
                case SocketAsyncOperation.Send:
                    ProcessSend(e);
                    break;
                default:
                    // Only receive and send operations are expected; anything else lands in the
                    // catch below and closes the connection.
                    throw new ArgumentException(
                        "The last operation completed on the socket was not a receive or send");
                }
            } catch (System.Exception ex) {
                Log.GetLogger()
                   .ErrorFormat("OnIoCompleted client socket client err:{0} {1}", ex, ex.StackTrace);
                CloseSocketByAsyncEvent(e);
            }
        }

        public void ProcessSend(SocketAsyncEventArgs e) {
            var isSuccessful = (e.SocketError == SocketError.Success);
            if (!isSuccessful) {
                // A failed send closes the socket without calling OnSendCallback, so the listener
                // only ever sees isSuccess true from here.
                CloseSocketByAsyncEvent(e);
                return;
            }

            var conn = (AsyncServiceConnection) e.UserToken;
            lock (conn) {
                conn.Listener.OnSendCallback(conn, conn.CurSendpacket, isSuccessful);
                // CurSendpacket is cleared before the next send starts, so SendPacketsFromPool can
                // assign the packet it sends.
                conn.CurSendpacket = null;
                conn.SendPacketsFromPool();
            }
        }

        public void CloseSocketByAsyncEvent(SocketAsyncEventArgs e) {
            try {
                var conn = (AsyncServiceConnection) e.UserToken;
                // With no connection token there is nothing to close.
                if (conn == null) return;
                if (conn.Socket != null)
                    conn.Socket.Shutdown(SocketShutdown.Send);
                // Exceptions from Shutdown or CloseSocket are logged here, so this method can be
                // called from the catch in OnIoCompleted without throwing again.
                conn.CloseSocket();
            } catch (System.Exception ex) {
                Log.GetLogger()
                   .ErrorFormat("close client socket client err:{0} {1}", ex, ex.StackTrace);
            }
        }

        public void ProcessReceive(SocketAsyncEventArgs e) {
            var conn = (AsyncServiceConnection) e.UserToken;
            if (conn != null && e.BytesTransferred > 0 && e.SocketError == SocketError.Success) {
                // The data is handed off before the next read, because the same buffer in e is
                // reused by ReceiveAsync. A bad packet length closes the connection.
                try {
                    conn.OnReceived(e.Buffer, e.Offset, e.BytesTransferred);
                } catch (System.Exception ex) {
                    Listener.OnException(conn, ex);
                    CloseSocketByAsyncEvent(e);
                    return;
                }
                //循环读
                var willRaiseEvent = conn.Socket.ReceiveAsync(e);
                if (!willRaiseEvent)
                    ProcessReceive(e);
            } else {
                // Zero bytes means the peer closed; a socket error closes the connection without
                // this log line.
                if (e.BytesTransferred == 0)
                    Log.GetLogger().ErrorFormat("the remote {0}/{1} end has closed the connection",
                                                            Alias, Id);
                CloseSocketByAsyncEvent(e);
            }
        }

        public override void Start() {
            if (Socket == null) return;
            // State is reset before the first read is queued.
            InitData();
            bool willRaiseEvent = Socket.ReceiveAsync(SaeReceive);
            if (!willRaiseEvent)
                ProcessReceive(SaeReceive);
        }

        public override void SendAsync(List<ArraySegment<byte>> bufferList) {
            // SaeSend is a single args object, so a new send must not start until ProcessSend has
            // run for the previous one.
            SaeSend.BufferList = bufferList;
            if (!Socket.SendAsync(SaeSend))
                ProcessSend(SaeSend);
        }
    }
}
