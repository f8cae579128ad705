/*
 * Tests a running server end to end. Each test starts the shared server through StartServer,
 * drives real clients over loopback, and stops the server in a finally block so that later tests
 * find the port and timers free. Client callbacks run only when the test thread pumps
 * ProcessPackets and TimerManager.Check, so every wait for a client-side result passes a pump to
 * WaitFor. EchoService and EchoCallback record what they receive in static lists, and Told and
 * Heard read those lists. Config is one instance shared by the whole process, so the db link
 * settings that one test changes are put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Common.Net;
using Alvotia.EasySocket.Server.Net;
using EasySocket.Common.Net;
using Xunit;
using static Alvotia.EasySocket.Tests.TestSupport;

namespace Alvotia.EasySocket.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Locks the same list that EchoCallback.Said locks when it adds, because the callback may
        /// add while the test reads.
        /// </summary>
        private static bool Heard(string text)
        {
            lock (EchoCallback.Heard) return EchoCallback.Heard.Contains(text);
        }

        /// <summary>
        /// Locks the same list that EchoService.Tell locks when it adds.
        /// </summary>
        private static bool Told(string text)
        {
            lock (EchoService.Told) return EchoService.Told.Contains(text);
        }

        [Fact]
        public void ClientRequestsNotifiesAndReconnects()
        {
            var manager = StartServer();
            try
            {
                var client = Connect(out var pump);
                // A short reconnect interval keeps the automatic reconnect near the end of this
                // test inside WaitFor's 5000 ms limit.
                client.Client.ReconnectInterval = 100;
                string said = null;
                ushort timeoutError = 0;
                client.Connection.RequestAsync<string>("Echo.Say", "hi", r => said = r);
                // No success callback is given; Echo.Silent never answers, so only the error
                // callback fires, and the test expects it to fire with RequestTimeout.
                client.Connection.RequestAsync<string>("Echo.Silent", "wait", null, (e, body) => timeoutError = e);
                WaitFor(() => said != null && timeoutError != 0, pump);
                Assert.Equal("hi", said);
                Assert.Equal(ErrorCodes.RequestTimeout, timeoutError);

                // The blocking Request runs on a pool thread so that the test thread stays free to
                // pump the answer in through WaitFor.
                var blocking = Task.Run(() => client.Connection.Request<string>("Echo.Say", "block"));
                WaitFor(() => blocking.IsCompleted, pump);
                Assert.Equal("block", blocking.Result);
                // A command without an output type has no answer to wait for.
                var oneWay = Task.Run(() => client.Connection.Request<string>("Echo.Tell", "one way"));
                WaitFor(() => oneWay.IsCompleted && Told("one way"), pump);
                Assert.Null(oneWay.Result);

                var server = (TestServer)manager.Server;
                // The connection is not authed yet, so Notify returns false and nothing reaches
                // the server, as the assertion after the next two sends confirms.
                Assert.False(client.Connection.Notify("Echo.Said", "early"));
                client.Connection.Authed();
                Assert.True(client.Connection.Notify("Echo.Said", "one"));
                Assert.True(client.Connection.NotifyBytes("Echo.Said", Encoding.UTF8.GetBytes("two"), false));
                WaitFor(() => server.Notified.Contains("one") && server.Notified.Contains("two"));
                Assert.DoesNotContain("early", server.Notified);

                // Echo.Tell notifies "heard three" back over the same connection, which the pumped
                // EchoCallback.Said records.
                client.Connection.RequestAsync("Echo.Tell", "three");
                WaitFor(() => Heard("heard three"), pump);

                var connected = false;
                var disconnected = false;
                // The callbacks are replaced here, so the flags track only the disconnect and the
                // two connects that follow.
                client.Events.OnConnected = (ok, message) => connected = ok;
                client.Events.OnDisconnected = () => disconnected = true;
                client.Disconnect();
                WaitFor(() => disconnected, pump);
                client.Connect(ServerEndPoint);
                WaitFor(() => connected, pump);

                connected = false;
                // The server side closes the connection, which it finds by the client's local
                // address; the client reconnects by itself after ReconnectInterval, so connected
                // turns true again without any Connect call.
                ServerManager.ConnectionMgr.GetConnection(client.Connection.Local.ToString()).Close();
                WaitFor(() => connected, pump);
                client.Disconnect();
            }
            finally
            {
                StopServer(manager);
            }

            // A client disconnected while it retried retries again once its next connect fails.
            var later = new IPEndPoint(IPAddress.Loopback, FreePort());
            var retrying = new ClientManager(later, TestServiceFile);
            retrying.Client.ReconnectInterval = 50;
            var failures = 0;
            var up = false;
            retrying.Events.OnConnected = (ok, message) => { if (ok) up = true; else failures++; };
            retrying.Connect(later);
            // The first refused connect raises OnConnected with ok false, which makes failures 1.
            WaitFor(() => failures == 1, retrying.ProcessPackets);
            retrying.Disconnect();
            // Connecting again after the Disconnect that cut the retry short must fail once more
            // and bring failures to 2.
            retrying.Connect(later);
            WaitFor(() => failures == 2, retrying.ProcessPackets);
            var listener = new TcpListener(later);
            listener.Start();
            // The pump also checks timers, so the retry runs once the listener accepts and sets up
            // to true.
            WaitFor(() => up, () => { retrying.ProcessPackets(); TimerManager.Instance.Check(); });
            retrying.Disconnect();
            listener.Stop();
        }

        [Fact]
        public void ServerDispatchesAnswersKeepsPacketsAndCloses()
        {
            var manager = StartServer();
            var server = (TestServer)manager.Server;
            try
            {
                // A bad packet length closes the connection, and the server goes on accepting.
                var count = ServerManager.ConnectionMgr.Count;
                // ReceiveTimeout turns a server that never closes the socket into a thrown
                // exception instead of a hung test.
                using (var raw = new Socket(SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 })
                {
                    raw.Connect(ServerEndPoint);
                    // The four bytes form a length header that the server rejects; Receive
                    // returning 0 shows that the server closed the socket.
                    raw.Send(new byte[] { 0, 0, 0, 5 });
                    Assert.Equal(0, raw.Receive(new byte[4]));
                }
                // The rejected connection has been dropped once the count is back to its value
                // from before the raw connect.
                WaitFor(() => ServerManager.ConnectionMgr.Count == count);

                // A client whose connect callback fails is closed, and the next one is accepted.
                server.FailNextConnect = true;
                using (var raw = new Socket(SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 })
                {
                    raw.Connect(ServerEndPoint);
                    Assert.Equal(0, raw.Receive(new byte[4]));
                }

                var connects = server.Connects;
                var client = Connect(out var pump);
                WaitFor(() => server.Connects == connects + 1);

                var answers = new Dictionary<string, string>();
                var errors = new Dictionary<string, ushort>();
                // The error callback also writes answers, so answers.Count reaches 5 once every
                // request has either succeeded or failed.
                foreach (var name in new[] { "Say", "Fail", "Secret", "Missing", "Boom" })
                {
                    client.Connection.RequestAsync<string>("Echo." + name, "x", r => answers[name] = r,
                        (e, body) => { errors[name] = e; answers[name] = (string)body; });
                }
                WaitFor(() => answers.Count == 5, pump);
                Assert.Equal("x", answers["Say"]);
                // 42 and the "failed x" body come from EchoService.Fail, which returns 42 and sets
                // Detail to "failed " plus the request.
                Assert.Equal(42, errors["Fail"]);
                Assert.Equal("failed x", answers["Fail"]);
                // TestServer.BeforeDispath returns false for Echo.Secret, and the client sees
                // IsNotAuthed.
                Assert.Equal(ErrorCodes.IsNotAuthed, errors["Secret"]);
                Assert.Equal(ErrorCodes.NotFindPkgHandler, errors["Missing"]);
                Assert.Equal(ErrorCodes.RuntimeException, errors["Boom"]);

                var serverSide = ServerManager.ConnectionMgr.GetConnection(client.Connection.Local.ToString());
                client.Connection.RequestAsync<string>("Echo.Silent", "later");
                // Echo.Silent never answers, and the test expects that unanswered request to be
                // the one packet the server-side connection holds.
                WaitFor(() => serverSide.PendingPacketCout() == 1);

                var disconnects = server.Disconnects;
                client.Disconnect();
                WaitFor(() => server.Disconnects == disconnects + 1);

                // A second server on the same port fails to start, and still closes.
                var second = new TestServer();
                second.Init(Config.Instance.Server);
                // The first server still holds the configured port, so Start throws, yet Close
                // must still run FiniService, which sets Finished.
                Assert.ThrowsAny<SocketException>(() => second.Start());
                second.Close();
                Assert.True(second.Finished);
            }
            finally
            {
                StopServer(manager);
            }
            Assert.True(server.Finished);
            // Starting a listener on the configured port succeeds only if StopServer released it.
            var listener = new TcpListener(IPAddress.Any, Config.Instance.Server.Port);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void ServerManagerSendsToLinksNotifiesAndGeneratesUids()
        {
            var manager = StartServer();
            try
            {
                Assert.Same(manager, ServerManager.Instance);
                // The server takes its name from its type and id in Config, "center" and 7.
                Assert.Equal("center7", manager.Server.Name);
                // The link named "center" leads back to this same server, so Tell runs here and
                // its "heard" notify comes back through the link to EchoCallback.
                Assert.True(ServerManager.SendToServer("center", "Echo.Tell", "via link"));
                Assert.False(ServerManager.SendToServer("nowhere", "Echo.Tell", "lost"));
                Assert.Null(ServerManager.GetClientConnection("nowhere"));
                WaitFor(() => Told("via link") && Heard("heard via link"));
                // A received packet over 1024 bytes goes on whole, as ServiceBase.SendToServer(serverName) sends it.
                var protocol = new Protocol(new ServiceFile(TestServiceFile));
                var large = new string('l', 1025);
                // Serializing and then deserializing gives a packet in the form a connection
                // receives, which is the input the 1024-byte case needs.
                var bytes = NetworkBitConverter.ConvertToByteArray(new ServicePacket(protocol)
                    { Cmd = protocol.GetCmdFullId("Echo.Tell"), BType = ServicePacket.BodyType.String, Body = large }.Serialize());
                Assert.True(ServerManager.SendToServer("center", (ServicePacket)protocol.Deserialize(bytes, 0, bytes.Length)));
                WaitFor(() => Told(large));

                var client = Connect(out var pump);
                var connection = ServerManager.ConnectionMgr.GetConnection(client.Connection.Local.ToString());
                // Looking the connection up by its Id gives the same object as looking it up by
                // its address string.
                Assert.Same(connection, ServerManager.GetConnection(connection.Id));
                Assert.True(ServerManager.Notify(connection, "Echo.Said", "pushed"));
                WaitFor(() => Heard("pushed"), pump);
                client.Disconnect();

                var uid = ServerManager.GenerateUid();
                Assert.NotEqual(uid, ServerManager.GenerateUid());
                // The uid encodes seconds since a fixed UTC instant; for example, a uid made 2 s
                // before expected is computed yields expected - 2, inside the range expected - 5
                // to expected.
                var expected = (long)(DateTime.UtcNow - new DateTime(2019, 3, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                Assert.InRange(ServerManager.GetUidDeltaSeconds(uid), expected - 5, expected);
            }
            finally
            {
                StopServer(manager);
            }
        }

        [Fact]
        public void ServerLinksRegisterReportLoadDeployAndShutdown()
        {
            // The db link is fetched before start so that the finally block can put back the
            // address and Enable flag that this test changes in the shared Config.
            var db = Config.Instance.GetLinkServer("db");
            var manager = StartServer();
            try
            {
                // A db server registers with the center: a wrong token is refused.
                var fake = Connect(out var pump);
                // The fake client registers as server 99 of type db, listening on this server's
                // own port.
                var info = new ServerLoadInfo
                {
                    Cluster = Config.Instance.Cluster, Id = 99, Name = "db99", Type = "db", InHost = "127.0.0.1",
                    Port = Config.Instance.Server.Port, Capacity = 100
                };
                var replies = new List<CommonResponse>();
                foreach (var token in new[] { "wrong", RegistRequest.DefaultToken })
                {
                    var request = new RegistRequest { Info = info, Token = token };
                    fake.Connection.RequestAsync<string>("Server.Regist", request.Serialize(),
                        r => replies.Add(ObjectConvert.Deserialize<CommonResponse>(r)));
                }
                // The assertions take replies in send order: the wrong token first, then
                // DefaultToken.
                WaitFor(() => replies.Count == 2, pump);
                Assert.False(replies[0].Success);
                Assert.True(replies[1].Success);
                Assert.Equal("center7", replies[1].Server.Name);

                // The link to the center is authed and registered there as a center.
                var link = ServerManager.GetClient("center");
                var linkOnCenter = ServerManager.ConnectionMgr.GetConnection(Config.Instance.Server.Id);
                Assert.Equal("center", linkOnCenter.ServerInfo.Type);
                // InitLoad is 3 in the test config, so the registered load is 3 or 4.
                Assert.InRange(linkOnCenter.ServerInfo.Load, Config.InitLoad, Config.InitLoad + 1);

                // A change between two non-zero loads waits; a drop to zero goes at once.
                Assert.True(link.ReportLoad(5, 50));
                WaitFor(() => linkOnCenter.ServerInfo.Load == 5);
                Assert.True(link.ReportLoad(6, 50));
                Assert.True(link.ReportLoad(0, 50));
                WaitFor(() => linkOnCenter.ServerInfo.Load == 0);
                // MaxLoad staying at 5 shows that the load of 6 never reached the center before
                // the drop to 0 replaced it.
                Assert.Equal(5, linkOnCenter.ServerInfo.MaxLoad);

                // A packet whose answer comes from another server goes back to its client.
                fake.Connection.Id = info.Id;
                string relayed = null;
                // Echo.Relay sends "relayed r" to the center as Echo.Say, and EchoCallback.Say
                // passes that answer back to this client with ResponseToPlayer.
                fake.Connection.RequestAsync<string>("Echo.Relay", "r", r => relayed = r);
                WaitFor(() => relayed != null, pump);
                Assert.Equal("relayed r", relayed);

                var exeName = Path.GetFileName(Util.ExePath);
                byte[] zip;
                using (var stream = new MemoryStream())
                {
                    // The archive holds one entry, app/ plus the running exe's file name,
                    // containing "new build".
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry("app/" + exeName).Open()))
                            writer.Write("new build");
                    }
                    zip = stream.ToArray();
                }
                Assert.True(ServerManager.Notify(linkOnCenter, "Server.NotifyDeploy", zip));
                // Deploy is done once the stored ExeMD5 equals the MD5 of the zip that was sent;
                // it gets a 10000 ms limit instead of the default 5000.
                WaitFor(() => Config.AppSettings.ExeMD5 == Util.MD5(zip), timeoutMs: 10000);
                Assert.Equal("new build", File.ReadAllText(Config.Instance.StartupExePath));
                // Reloading the app settings from disk shows that the startup path was saved as
                // well as set in memory.
                Config.LoadAppSettings(false);
                Assert.Equal(Config.Instance.StartupExePath, Config.AppSettings.StartupExePath);

                Assert.True(ServerManager.Notify(linkOnCenter, "Server.NotifyShutdown", ""));
                WaitFor(() => manager.ToExit);

                // The center is asked for the db link's address, and the link is started.
                WaitFor(() => ServerManager.GetClient("db")?.Connection?.IsAuthed == true, pump, 25000);
                // The center answers with the port that db99 registered, which is this server's
                // own port.
                Assert.Equal(Config.Instance.Server.Port, db.Remote.Address.Port);
                fake.Disconnect();
            }
            finally
            {
                StopServer(manager);
                // The shared Config is put back so that the config test still finds the db link
                // disabled.
                db.Remote.Address = null;
                db.Enable = false;
            }
        }

        [Fact]
        public void ConfigReadsServerLinksAndAppSettings()
        {
            var config = Config.Instance;
            Assert.Equal(7, config.Server.Id);
            Assert.Equal("center", config.Server.Type);
            Assert.Equal(50, config.Server.MaxClient);
            Assert.Equal(2, config.Cluster.Id);
            // The server section and the config share one Cluster object.
            Assert.Same(config.Cluster, config.Server.Cluster);
            Assert.Equal(3, Config.InitLoad);
            Assert.Null(config.ProcessorAssembly);

            var center = config.GetLinkServer("center");
            Assert.True(center.Enable);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 27931), center.Remote.Address);
            Assert.Equal(100, center.RestartWait);
            Assert.False(config.GetLinkServer("db").Enable);
            // db is the one link that the config lists as applied for.
            Assert.Equal(new List<string> { "db" }, config.GeApplyServers());

            // Saving, clearing in memory and reloading proves that ServerVersion makes the round
            // trip through the settings file.
            Config.AppSettings.ServerVersion = "v-test";
            Config.SaveAppSettings();
            Config.AppSettings.ServerVersion = null;
            Config.LoadAppSettings(false);
            Assert.Equal("v-test", Config.AppSettings.ServerVersion);
        }
    }
}
