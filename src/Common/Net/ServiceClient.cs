/*
 * Manages one outgoing TCP connection and retries it automatically. Connect opens a new socket for
 * each attempt but keeps a single ServiceConnection, swapping in the new socket so its queues and
 * handler subscription carry over. A failed attempt or a dropped connection starts Reconnect.
 * Reconnect retries on a repeating timer while the connection has no socket and, when RetryTimes
 * is positive, schedules a one-shot timer that reports network loss after the retry window. A
 * successful connect cancels both timers. Disconnect unsubscribes before closing, so closing does
 * not start a retry.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Alvotia.EasySocket.Common.Net
{
    public class ServiceClient : IClient
    {
        public long Id;
        public string Name;
        public string Type;
        public IPEndPoint Remote { get { return _remote; } }
        public EndPoint Local;

        public ServiceConnection Connection { get; private set; }

        public bool Connected => Connection != null && Connection.IsConnected;

        public ClientDispatcher Dispatcher;
        public ISocketListener SocketListener;
        public int ReconnectInterval = 2000;
        public int RetryTimes = 60;

        private IPEndPoint _remote;
        private long _reconnectTimerId;
        private long _networkBrokenTimerId;

        public ServiceClient(IPEndPoint remote, ClientDispatcher dispatcher, ISocketListener listener=null)
        {
            _remote = remote;
            Dispatcher = dispatcher;
            // Handlers are registered here, so the dispatcher must be fully configured before the
            // client is built.
            Dispatcher.RegistHandlers();
            SocketListener = listener;
        }

        public virtual void Connect(IPEndPoint remote)
        {
            _remote = remote;
            Connect();
        }

        private void Connect()
        {
            Socket s = new Socket(_remote.AddressFamily, SocketType.Stream, ProtocolType.Tcp);


            if (Connection == null)
            {
                Connection = CreateConnection(s);
                // Subscribed only once, when the connection is first created; later attempts reuse
                // the same object.
                Connection.OnDisconnectedHandler += OnDisconnectedHandler;
            }
            else
                Connection.Socket = s;

            Connection.IsLocalSocket = true;
            s.BeginConnect(_remote.Address, _remote.Port, ConnectCallback, Connection);
            Log.GetLogger().InfoFormat("begin to connect {0}/{1}", _remote, _remote.AddressFamily);
        }
    
        public virtual void Disconnect()
        {
            if (Connection != null)
            {
                Connection.OnDisconnectedHandler -= OnDisconnectedHandler;
                Connection.Close();
                Connection = null;
                Log.GetLogger().InfoFormat("close client {0}", _remote);
                if (_reconnectTimerId!=0)
                {
                    TimerManager.Instance.Remove(_reconnectTimerId);
                    TimerManager.Instance.Remove(_networkBrokenTimerId);
                    _reconnectTimerId = 0;
                    _networkBrokenTimerId = 0;
                }
            }
        }

        /// <summary>
        /// CloseSocket raises this on a lost connection, but Close does not, so Disconnect never
        /// leads here.
        /// </summary>
        private void OnDisconnectedHandler(IConnection connection)
        {
            Reconnect();
        }

        protected virtual ServiceConnection CreateConnection(Socket socket)
        {
            return new ServiceConnection(socket, SocketListener, Dispatcher) {IsLocalSocket = true,Id=Id};
        }

        private void ConnectCallback(IAsyncResult result)
        {
            var connection = (Connection) result.AsyncState;
            try
            {
                Local = connection.Socket.LocalEndPoint;
                connection.Socket.EndConnect(result);
                connection.Start();

                if (_reconnectTimerId>0)
                {
                    TimerManager.Instance.Remove(_reconnectTimerId);
                    _reconnectTimerId = 0;
                    if (_networkBrokenTimerId>0)
                    {
                        TimerManager.Instance.Remove(_networkBrokenTimerId);
                        _networkBrokenTimerId = 0;
                    }
                }
                SocketListener.OnConnected(connection,true,null);
            }
            catch (Exception ex)
            {
                // Nulling the socket lets the retry timer try again, since the timer only
                // reconnects while Socket is null.
                if (connection.Socket != null)
                {
                    connection.Socket.Close();
                    connection.Socket = null;
                }
                // Starts retries only if none are running, so a failure during retries does not
                // add a second timer.
                if (_reconnectTimerId == 0)
                    Reconnect();
                SocketListener.OnConnected(connection,false,ex.Message);
                Log.GetLogger().ErrorFormat("{0} connected failed, message:{1}!!", _remote, ex.Message);
            }
        }

        private void Reconnect()
        {
            // A non-positive interval turns retries off, and a timer that is already running is
            // not duplicated.
            if (ReconnectInterval <= 0 
                || _reconnectTimerId!=0
                )
                return;

            long current = Date.NowTimestamp;
            _reconnectTimerId = TimerManager.Instance.AddRepeatTimer(current, RetryTimes, ReconnectInterval,
                (client, data2) =>
                {
                    // Ticks are skipped while an attempt's socket is still pending or the
                    // connection is live.
                    if (Connection==null ||Connection.Socket == null)
                        Connect();
                }
                , null);

            if (RetryTimes > 0)
            {
                // With the defaults, 60 × 2000 = 120000 is added to Date.NowTimestamp. Network
                // loss is reported when that window ends unless a connect succeeds first and
                // removes this timer.
                long pre = Date.NowTimestamp + RetryTimes * ReconnectInterval;
                _networkBrokenTimerId = TimerManager.Instance.AddAt(pre,
                        (data1, data2) =>
                        {
                            SocketListener.OnNetworkBroken(Connection);
                        },
                        null);
            }
        }
    }
}
