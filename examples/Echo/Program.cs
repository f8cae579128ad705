using System;
using System.Net;
using System.Threading;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Common.Net;
using Alvotia.EasySocket.Server.Net;

namespace Alvotia.EasySocket.Examples.Echo
{
    /// <summary>
    /// Starts the echo server that Config/Server.xml describes, connects a client to it and sends
    /// each line of standard input as an Echo.Say request, printing the answer and the notify that
    /// comes with it. An empty line or the end of input closes both.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            Log.Initialize("echo", Util.FilePath("Config/log4net.config"));
            var manager = ServerManager.Init(new EchoServer());
            manager.Start();

            var server = new IPEndPoint(IPAddress.Loopback, Config.Instance.Server.Port);
            var client = new ClientManager(server, Config.Instance.Server.ServiceFile);
            var connected = false;
            client.Events.OnConnected = (ok, message) => connected = ok;
            client.Events.OnDisconnected = () => { };
            client.Connect(server);
            Pump(client, () => connected);

            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                string answer = null;
                client.Connection.RequestAsync<string>("Echo.Say", line, r => answer = r, (e, body) => answer = "error " + e);
                Pump(client, () => answer != null);
                Console.WriteLine("answer: " + answer);
                Console.WriteLine("notify: " + EchoCallback.LastSaid);
            }

            client.Disconnect();
            manager.Close();
            return 0;
        }

        /// <summary>
        /// Runs the client's queued events and the timers until done holds.
        /// </summary>
        private static void Pump(ClientManager client, Func<bool> done)
        {
            while (!done())
            {
                client.ProcessPackets();
                TimerManager.Instance.Check();
                Thread.Sleep(1);
            }
        }
    }

    public class EchoServer : ServiceServer
    {
        public override bool BeforeDispath(AsyncServiceConnection connection, ServicePacket packet) => true;

        public override void OnClientConnected(AsyncServiceConnection connection) { }

        public override void OnClientDisconnected(AsyncServiceConnection connection) { }

        public override void InitService() { }

        public override void FiniService() { }

        public override void OnServerConnected(AsyncServiceConnection connection, bool success, string message) { }

        public override void OnServerDisconnected(AsyncServiceConnection connection) { }
    }

    /// <summary>
    /// Echo.Say: notifies the client with Echo.Said, then answers with the request itself.
    /// </summary>
    public class EchoService : ServiceBase
    {
        public ushort Say(out string response, string request)
        {
            Connection.Notify("Echo.Said", "said " + request);
            response = request;
            return 0;
        }
    }

    public class EchoCallback : CallbackBase
    {
        public static string LastSaid;

        public void Said(string text)
        {
            LastSaid = text;
        }
    }

    public class ServerService : DefaultServerService { }

    public class ServerCallback : DefaultServerCallback { }
}
