/*
 * Connects this process to another server as a client and serves as the listener for its own
 * connection. Events are forwarded to an owning Server when one is given; otherwise received
 * packets go straight to the connection's dispatcher. After a successful connect it registers
 * itself with the server's client manager and sends a "Server.Regist" request with the server
 * config and current load. It removes itself again on disconnect. ReportLoad throttles later
 * "Server.UpdateLoad" requests.
 */
using System.Net;
using System.Net.Sockets;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Common.Net;
using Newtonsoft.Json;

namespace Alvotia.EasySocket.Server.Net {
    public class AsyncServiceClient : ServiceClient, ISocketListener {
        public Server Server;

        public AsyncServiceClient(IPEndPoint remote, ClientDispatcher dispatcher, Server server = null) : base(
            remote, dispatcher) {
            Server = server;
            // CreateConnection passes SocketListener to the new connection, so setting it to this
            // routes every socket event back to the On* methods below.
            SocketListener = this;
        }

        protected override ServiceConnection CreateConnection(Socket socket) {
            var connection = new AsyncServiceConnection(socket, SocketListener, Dispatcher) {
                IsLocalSocket = true, Id = Id
            };
            var receiveArgs = new SocketAsyncEventArgs(); // 每个连接一个异步读，一个循环读
            // The buffer is allocated here from ReceiveBufferSize, so changing that field affects
            // only connections created afterwards.
            receiveArgs.SetBuffer(new byte[ReceiveBufferSize], 0, ReceiveBufferSize);
            var sendArgs = new SocketAsyncEventArgs(); // 每个连接一个异步写，一个循环写
            // Binds both args to the connection and hooks its completion handler; Start and
            // SendAsync depend on this having run.
            connection.InitSocketAsyncEventArgs(receiveArgs, sendArgs);
            return connection;
        }

        public int ReceiveBufferSize = ServiceServer.DefaultReceiveBufferSize;

        public virtual void OnNetworkBroken(IConnection connection) {
            if (Server != null) {
                Server.OnServerBrokened(connection as AsyncServiceConnection);
            }
        }

        public virtual void OnSendCallback(IConnection connection, IPacket packet, bool isSuccess) { }

        public virtual void OnException(IConnection connection, System.Exception ex) { }

        public virtual void OnConnected(IConnection connection, bool success, string message) { //收集信息 
            if (Server != null) {
                if (success) {
                    var serverManager = ServerManager.Instance;
                    Server.ServerClientMgr.AddClient(this); //一个连接发送一个请求，认为这个连接是server间的连接
                    var req = new RegistRequest(Server.ServerConfig) {
                        Info = {
                            Load = serverManager.Server.ConnectionMgr.Count + Config.InitLoad // 通报负载
                        }
                    };
                    Connection.RequestAsync("Server.Regist", JsonConvert.SerializeObject(req),
                                            (ushort) PacketOption.None);
                }

                // Called for failed connects too, with success false and no registration sent.
                Server.OnServerConnected(connection as AsyncServiceConnection, success, message);
            }
        }


        public virtual void OnDisconnected(IConnection connection) {
            if (Server != null) {
                Server.ServerClientMgr.RemoveClient(this); //发送断连回收
                Server.OnServerDisconnected(connection as AsyncServiceConnection);
            }
        }

        public virtual void OnPacketReceived(IConnection connection, IPacket packet) {
            if (Server != null) {
                // Without an owning Server, packets bypass the server and go to the connection's
                // own dispatcher.
                Server.OnServerPacketReceived(connection as AsyncServiceConnection, packet as ServicePacket);
            } else {
                var conn = connection as AsyncServiceConnection;
                conn.Dispatcher.Dispath(connection, packet);
            }
        }

        /// <summary>
        /// 2 * 60 * 1000 = 120000, compared against differences of Date.NowTimestamp.
        /// </summary>
        public const long UpdateLoadDelay = 2 * 60 * 1000L;
        private int _load = 0;
        private long _lastReportAt = 0;

        /// <summary>
        /// A report is skipped, returning true, only when not immediate, less than UpdateLoadDelay
        /// has passed, and either the load is unchanged or both old and new loads are nonzero and
        /// below capacity. Example with capacity 100 and last load 5: a new load of 7 is held back,
        /// while 0 or 100 is sent at once.
        /// </summary>
        public virtual bool ReportLoad(int load, int capacity, bool isImmediately = false) {
            if (!isImmediately) {
                if (load == _load || (_load != 0 && load != 0 && load != capacity)) {
                    if (Date.NowTimestamp - _lastReportAt < UpdateLoadDelay) return true;
                }
            }

            var req = new UpdateLoadRequest {Load = load, Capacity = capacity};
            // The timestamp and load are recorded before sending, whether or not RequestAsync
            // succeeds.
            _lastReportAt = Date.NowTimestamp;
            _load = load;
            return Connection.RequestAsync("Server.UpdateLoad", JsonConvert.SerializeObject(req));
        }
    }
}
