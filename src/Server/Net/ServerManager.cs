/*
 * Process-wide holder of the single Server. Init must be called once before any other static
 * member, because they all go through _instance. It also builds the shared UID generator and the
 * static helpers that send requests to linked servers by name.
 */
using System;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Common.Net;

namespace Alvotia.EasySocket.Server.Net
{
    public class ServerManager
    {
        public DateTime StartedAt;
        public Server Server { get; private set; }
        public string ExeMD5 { get; private set; }
        public string Configversion { get; private set; }
        public string ExeVersion { get; private set; }
        public bool ToExit = false;

        private readonly UidGenerator _uidGenerator;

        private ServerManager(Server server)
        {
            this.Server = server;
            this.StartedAt = DateTime.Now;
            Config cfg = Config.Instance;
            // The prefix puts the cluster id at bit 7 and above, the server number at bit 1 and
            // above, and a db flag in bit 0. Cluster 2, number 3, type "db" gives 256 | 6 | 1 =
            // 263.
            int srvType = cfg.Server.Type == "db" ? 1 : 0;
            int clusterShift = 7;
            int srvPart = cfg.Cluster.Id << clusterShift | cfg.Server.Number << 1 | srvType;
            _uidGenerator = new Common.UidGenerator(srvPart);
            this.Configversion = Config.AppSettings.ConfigVersion;
            this.ExeMD5 = Config.AppSettings.ExeMD5 ?? "";
        }

        /// <summary>
        /// Starts listening first and only then opens the outbound links.
        /// </summary>
        public void Start()
        {
            if (Server != null)
            {
                Server.Start();
                Server.StartClients();
            }
        }

        public void Close()
        {
            if (Server != null)
            {
                Server.Close();
                ServerClientMgr.DisconnectClients();
            }
        }

        private static ServerManager _instance = null;
        public static ServerManager Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// These throw if Init has not been called, since _instance is still null.
        /// </summary>
        public static ServiceClientManager ServerClientMgr => _instance.Server.ServerClientMgr;
        public static ConnectionManager ConnectionMgr => _instance.Server.ConnectionMgr;

        public static ServerManager Init(Server server)
        {
            server.Init(Config.Instance.Server);
            _instance = new ServerManager(server);
            return _instance;
        }

        public static T GetServer<T>() where T : Server
        {
            // Throws InvalidCastException if the running server is not a T.
            return (T)_instance.Server;
        }

        public static ServiceConnection GetClientConnection(string serverName)
        {
            return _instance.Server.ServerClientMgr.GetClient(serverName)?.Connection;
        }

        public static AsyncServiceClient GetClient(string serverName)
        {
            return _instance.Server.ServerClientMgr.GetClient(serverName);
        }

        /// <summary>
        /// Forwards an existing packet unchanged. It returns false without sending when the link is
        /// missing or disconnected.
        /// </summary>
        public static bool SendToServer(string serverName, ServicePacket packet)
        {
            AsyncServiceClient client = _instance.Server.ServerClientMgr.GetClient(serverName);
            if (client != null && client.Connected)
            {
                return client.Connection.SendPacketAsync(packet, null, null);
            }
            return false;
        }

        /// <summary>
        /// Passing uid and pkgid lets the reply come back with the user's id, which
        /// ServerClientDispatcher uses to find the user's connection.
        /// </summary>
        public static bool SendToServer(string serverName, string cmd, object obj, long uid = 0, UInt16 pkgid = 0)
        {
            AsyncServiceClient client = _instance.Server.ServerClientMgr.GetClient(serverName);
            if (client != null && client.Connected)
            {
                return client.Connection.RequestAsync(cmd, obj, pkgid, uid);
            }
            return false;
        }

        public static bool Notify(ServiceConnection connection, string cmd, object data)
        {
            return ServerManager.GetServer<ServiceServer>().Notify(connection, cmd, data);
        }

        public static ServiceConnection GetConnection(long uid)
        {
            return ConnectionMgr.GetConnection(uid);
        }

        public static long GenerateUid()
        {
            // The generator is shared across threads, so access is serialized.
            lock (_instance._uidGenerator)
            {
                return _instance._uidGenerator.Uid();
            }
        }

        public static long GetUidDeltaSeconds(long uid)
        {
            return _instance._uidGenerator.GetDeltaSeconds(uid);
        }
    }
}
