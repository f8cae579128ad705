/*
 * Shared helpers and fakes for the EasySocket tests, with test parallelization turned off.
 * StartServer and StopServer wrap ServerManager around a TestServer, and WaitFor polls a condition
 * while an optional pump runs client packets and timers on the calling thread. TestServer counts
 * connects and disconnects, records notify bodies and blocks Echo.Secret. EchoService and
 * EchoCallback answer and record the Echo commands that the tests send. LocalHttp is a small HTTP
 * endpoint on loopback with fixed routes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Common.Net;
using Alvotia.EasySocket.Server.Net;
using ProtoBuf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alvotia.EasySocket.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// Runs once when the test module loads, so logging is set up before any test runs.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Log.Initialize("test", Path.Combine(Util.ConfigPath, "log4net.config"));
        }

        /// <summary>
        /// The environment variable, when set, takes the place of the built-in connection string.
        /// </summary>
        public static string MySqlConnection =>
            Environment.GetEnvironmentVariable("EASYSOCKET_MYSQL") ??
            "Server=127.0.0.1;Port=3306;Database=easysocket_test;Uid=easysocket;Pwd=easysocket;";

        public static string RedisHost => Environment.GetEnvironmentVariable("EASYSOCKET_REDIS") ?? "127.0.0.1:6379";

        public static string TestServiceFile => Path.Combine(Util.ConfigPath, "Test.service.xml");

        /// <summary>
        /// Builds a new endpoint on every read from the port currently in Config.
        /// </summary>
        public static IPEndPoint ServerEndPoint => new IPEndPoint(IPAddress.Loopback, Config.Instance.Server.Port);

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the listener is stopped again, so the port
            // comes back unbound.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs pump until done holds, failing after the timeout.
        /// </summary>
        public static void WaitFor(Func<bool> done, Action pump = null, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the timeout, so a condition that already holds
            // returns without pumping.
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                pump?.Invoke();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// A ClientManager connected to the tests' server, its events driven by the pump.
        /// </summary>
        public static ClientManager Connect(out Action pump)
        {
            // The client is connected to the configured loopback port with the test service file.
            var client = new ClientManager(ServerEndPoint, TestServiceFile);
            var connected = false;
            client.Events.OnConnected = (ok, message) => connected = ok;
            pump = () =>
            {
                client.ProcessPackets();
                TimerManager.Instance.Check();
            };
            client.Connect(ServerEndPoint);
            // Returns only once OnConnected has reported success.
            WaitFor(() => connected, pump);
            return client;
        }

        /// <summary>
        /// Inits and starts the tests' server from Config, and waits until its link to itself is
        /// registered.
        /// </summary>
        public static ServerManager StartServer()
        {
            var manager = ServerManager.Init(new TestServer());
            manager.Start();
            // Startup is complete once the server's link named "center", which points at itself,
            // is connected and authed.
            WaitFor(() => ServerManager.GetClient("center")?.Connection?.IsAuthed == true);
            return manager;
        }

        /// <summary>
        /// Closes the server and drops the timers its links left behind.
        /// </summary>
        public static void StopServer(ServerManager manager)
        {
            manager.Close();
            // Timers left behind by the links are removed, so the next test's pumps do not run
            // them.
            TimerManager.Instance.RemoveAll();
        }
    }

    /// <summary>
    /// An HttpListener on loopback: /text answers "hello", /json echoes the method, query and body
    /// as JSON, /missing is 404, /accepted is 202 and /dropped closes the connection mid-body.
    /// </summary>
    public sealed class LocalHttp : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url;

        public LocalHttp()
        {
            // A free port keeps the prefix from clashing with anything already listening.
            Url = $"http://127.0.0.1:{TestSupport.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                // The next wait is started before this request is handled; once the listener is
                // closed, EndGetContext throws and the callback ends here.
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return;
            }
            var request = context.Request;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            var path = request.Url.AbsolutePath;
            // /missing gives 404, /accepted gives 202 and every other path gives 200.
            var status = path == "/missing" ? 404 : path == "/accepted" ? 202 : 200;
            var text = path == "/json"
                ? $"{{\"method\":\"{request.HttpMethod}\",\"q\":\"{request.QueryString["q"]}\",\"body\":\"{body.Replace("\"", "'")}\"}}"
                : path == "/text" ? "hello" : "no";
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            // Declaring 100 bytes, writing fewer and then aborting leaves the client with a
            // cut-off body.
            if (path == "/dropped") context.Response.ContentLength64 = 100;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            if (path == "/dropped") context.Response.Abort();
            else context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    [ProtoContract]
    public class Note : Extensible
    {
        /// <summary>
        /// Protobuf field numbers 1 and 2.
        /// </summary>
        [ProtoMember(1)] public string Text;
        [ProtoMember(2)] public int Count;
    }

    /// <summary>
    /// The counters and flags are public fields that the tests read and set.
    /// </summary>
    public class TestServer : ServiceServer
    {
        public int Connects;
        public int Disconnects;
        public bool Finished;
        public bool FailNextConnect;
        public readonly List<string> Notified = new List<string>();

        public override void OnClientPacketReceived(AsyncServiceConnection connection, ServicePacket packet)
        {
            if (packet.MType == ServicePacket.MessageType.Notify)
                lock (Notified) Notified.Add(packet.BodyDesc);
            base.OnClientPacketReceived(connection, packet);
        }

        public override bool BeforeDispath(AsyncServiceConnection connection, ServicePacket packet)
        {
            // Returning false blocks dispatch of Echo.Secret, which the client sees as
            // IsNotAuthed.
            return packet.Cmd != Protocol.GetCmdFullId("Echo.Secret");
        }

        public override void OnClientConnected(AsyncServiceConnection connection)
        {
            // The flag is cleared before the throw, so only the next connect fails and later
            // clients get through.
            if (FailNextConnect)
            {
                FailNextConnect = false;
                throw new InvalidOperationException("connect failed");
            }
            Interlocked.Increment(ref Connects);
        }

        public override void OnClientDisconnected(AsyncServiceConnection connection) => Interlocked.Increment(ref Disconnects);

        public override void InitService()
        {
        }

        /// <summary>
        /// Close runs this even when Start failed, so Finished shows that the server shut down.
        /// </summary>
        public override void FiniService() => Finished = true;

        public override void OnServerConnected(AsyncServiceConnection connection, bool success, string message)
        {
        }

        public override void OnServerDisconnected(AsyncServiceConnection connection)
        {
        }
    }

    /// <summary>
    /// Methods with an out response answer the request and return a code; Tell has no out
    /// parameter, so it sends no answer.
    /// </summary>
    public class EchoService : ServiceBase
    {
        public static readonly List<string> Told = new List<string>();

        public ushort Say(out string response, string request)
        {
            response = request;
            return 0;
        }

        public ushort Fail(out string response, string request)
        {
            response = null;
            // The client's error callback receives Detail as the body together with code 42.
            Detail = "failed " + request;
            return 42;
        }

        public ushort Silent(out string response, string request)
        {
            response = null;
            return 0;
        }

        public ushort Boom(out string response, string request)
        {
            throw new InvalidOperationException("boom " + request);
        }

        public ushort Secret(out string response, string request)
        {
            response = "secret";
            return 0;
        }

        public ushort Tell(string request)
        {
            lock (Told) Told.Add(request);
            // The notify goes back over the connection that delivered the Tell.
            Connection.Notify("Echo.Said", "heard " + request);
            return 0;
        }

        public ushort Relay(out string response, string request)
        {
            response = null;
            // The center's answer comes back to EchoCallback.Say, which passes it on to the
            // client.
            SendToServer("center", "Echo.Say", "relayed " + request);
            return 0;
        }
    }

    public class EchoCallback : ServerCallbackBase
    {
        /// <summary>
        /// Filled from callback dispatch and read by ServerTests.Heard under the same lock.
        /// </summary>
        public static readonly List<string> Heard = new List<string>();

        public void Said(string notify)
        {
            lock (Heard) Heard.Add(notify);
        }

        public void Say(string response)
        {
            ResponseToPlayer(response);
        }
    }

    /// <summary>
    /// Inherits the default server handlers unchanged.
    /// </summary>
    public class ServerService : DefaultServerService
    {
    }

    public class ServerCallback : DefaultServerCallback
    {
    }
}
