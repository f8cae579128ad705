/*
 * Abstract base for one server process. Init copies its identity from ServerConfig and creates the
 * client and connection managers. StartClients then opens delayed outbound links to every enabled
 * LinkServers entry. Each received packet is dispatched by that connection's own dispatcher.
 */
using System;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Common.Net;

namespace Alvotia.EasySocket.Server.Net
{
    public abstract class Server : IServer
    {
        public abstract void Start();
        public abstract void Close();

        public abstract void InitService();
        public abstract void FiniService();

        public abstract void OnServerConnected(AsyncServiceConnection connection, bool success, string message);
        public abstract void OnServerDisconnected(AsyncServiceConnection connection);

        public string Type { get; protected set; }
        public int Id { get; protected set; }
        public string Name { get; protected set; }

        public ServiceClientManager ServerClientMgr { get; protected set; }
        public ConnectionManager ConnectionMgr { get; protected set; }
        public ServerConfig ServerConfig { get; protected set; }

        /// <summary>
        /// Must run before StartClients or any use of the managers; ServerManager.Init calls it. It
        /// always returns 0.
        /// </summary>
        public virtual int Init(ServerConfig config)
        {
            ServerClientMgr = new ServiceClientManager();
            ConnectionMgr = new ConnectionManager();
            ServerConfig = config;
            Type = config.Type;
            Id = config.Id;
            Name = config.Name;
            return 0;
        }

        /// <summary>
        /// Catches any exception a handler throws and writes it to the console, so it does not
        /// leave this callback.
        /// </summary>
        public virtual void OnServerPacketReceived(AsyncServiceConnection connection, ServicePacket packet)
        {
            try
            {
                connection.Dispatcher.Dispath(connection, packet);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace + e.Message);
            }
        }

        public virtual void OnServerBrokened(AsyncServiceConnection connection)
        {
        }

        /// <summary>
        /// Schedules each enabled link to start after its own RestartWait delay instead of
        /// connecting them all at once.
        /// </summary>
        public void StartClients()
        {
            foreach (ServerClient client in ServerConfig.LinkServers)
            {
                if (!client.Enable) continue;
                TimerManager.Instance.AddDelay(client.RestartWait, (data1, data2) =>
                {
                    StartClient(client);
                }, null, null);
            }
        }

        /// <summary>
        /// Override this to give a link its own dispatcher, for example one that relays responses
        /// to end users.
        /// </summary>
        protected virtual ClientDispatcher CreateClientDispatcher(ServerClient client, Protocol protocol)
        {
            return new ClientDispatcher(protocol, typeof(ServerCallbackBase));
        }

        /// <summary>
        /// Builds the protocol from the link's service file and the dispatcher from that protocol,
        /// then connects asynchronously. The client carries this server's own Id but the remote's
        /// Type, and it reconnects every 10000 ms up to RestartTimes attempts.
        /// </summary>
        public void StartClient(ServerClient client)
        {
            Log.GetLogger().InfoFormat("starting client {0} to {1}", client.Name, client.Remote);
            ServiceFile serviceFile = new ServiceFile(client.ServiceFile);
            Protocol protocol = new Protocol(serviceFile);
            ClientDispatcher dispatcher = CreateClientDispatcher(client, protocol);
            dispatcher.ProcessorAssembly = Config.Instance.ProcessorAssembly;
            dispatcher.OnError = OnError;
            var iPEndPoint = client.Remote.Address;
            AsyncServiceClient asyncServiceClient = new AsyncServiceClient(iPEndPoint, dispatcher, this)
            {
                Id = ServerConfig.Id,
                Type = client.Remote.Type,
                Name = client.Name,
                ReconnectInterval = 10000,
                RetryTimes = client.RestartTimes
            };
            asyncServiceClient.Connect(iPEndPoint);
        }

        public virtual void OnError(ServiceConnection connection, ServicePacket packet)
        {
        }
    }
}
