/*
 * Checks the binary protocol and the connection bookkeeping on the networking side. Packets are
 * built from a shared Protocol loaded from a test service file and serialised to big-endian bytes.
 * The tests then decode them, feed them to connections in arbitrary fragments, or send them over
 * loopback sockets. Further tests cover the registries that map connection ids, server ids and
 * names to links, and the fixed-size pools for packets, socket event args and buffer slices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Common.Net;
using Alvotia.EasySocket.Server.Net;
using Xunit;
using static Alvotia.EasySocket.Tests.TestSupport;

namespace Alvotia.EasySocket.Tests
{
    public class NetTests
    {
        /// <summary>
        /// Shared by every test; commands are looked up by "Service.Command" name or by numeric id.
        /// </summary>
        private static readonly Protocol Protocol = new Protocol(new ServiceFile(TestServiceFile));

        private static byte[] Bytes(ServicePacket packet)
        {
            // Serialize returns the packet in segments, header first; this flattens them into one
            // array.
            return NetworkBitConverter.ConvertToByteArray(packet.Serialize());
        }

        /// <summary>
        /// Fixes UserId 42 and Id 7 so round trips can check them. A request takes the command's
        /// input body type and any other type takes its output body type.
        /// </summary>
        private static ServicePacket Packet(string cmd, object body, ServicePacket.MessageType type, bool compress = true)
        {
            var command = Protocol.Cmd(cmd);
            return new ServicePacket(Protocol, compress)
            {
                UserId = 42, Id = 7, Cmd = command.FullId, MType = type, Body = body,
                BType = type == ServicePacket.MessageType.Request ? command.InputBodyType : command.OutputBodyType
            };
        }

        [Fact]
        public void ServiceFileLoadsCommandsAndProtocolFindsThem()
        {
            var say = Protocol.Cmd("Echo.Say");
            // The full id puts the service id in the high byte and the command id in the low byte,
            // as service 0A with command 0B gives 0x0A0B below.
            Assert.Equal(0x0101, say.FullId);
            Assert.Equal("[0101]Echo.Say", say.FullInfo);
            Assert.Same(say, Protocol.Cmd((ushort)0x0101));
            Assert.Equal(0xFF01, Protocol.GetCmdFullId("Server.Regist"));
            Assert.Equal(typeof(string), say.InputType);
            Assert.Equal(typeof(byte[]), Protocol.Cmd("Server.NotifyDeploy").OutputType);
            Assert.Equal(ServicePacket.BodyType.Protobuf, Protocol.Cmd("Types.Proto").InputBodyType);
            Assert.Equal(typeof(Note), Protocol.GuessPacketType(Protocol.GetCmdFullId("Types.Proto"), ServicePacket.MessageType.Request));
            Assert.False(Protocol.Cmd("Echo.Tell").NeedResponse);
            Assert.Equal(3000, say.Timeout);
            // Timeouts come from the command, its service, or ServiceFile.DefaultTimeout when
            // neither gives one.
            Assert.Equal(300, Protocol.Cmd("Echo.Silent").Timeout);
            Assert.Equal(5000, Protocol.Cmd("Server.Regist").Timeout);
            Assert.Throws<ArgumentException>(() => Protocol.Cmd("Echo.Nope"));
            Assert.Throws<ArgumentException>(() => Protocol.Cmd((ushort)0x0999));

            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<services><service id='0A' name='S'><command id='0B' name='C' input='' output='' />" +
                "<command id='0C' name='D' input='' /></service></services>");
            Assert.Equal(ServiceFile.DefaultTimeout, new ServiceFile(file)["S.C"].Timeout);
            Assert.Equal(0x0A0B, new ServiceFile(file)["S.C"].FullId);
            // A command with no output attribute needs no response.
            Assert.False(new ServiceFile(file)["S.D"].NeedResponse);
            File.WriteAllText(file, "<services><service id='0A' name='S' timeout='soon' /></services>");
            Assert.Throws<FormatException>(() => new ServiceFile(file));
        }

        [Fact]
        public void ServicePacketRoundTripsEveryBodyType()
        {
            object RoundTrip(string cmd, object body)
            {
                var bytes = Bytes(Packet(cmd, body, ServicePacket.MessageType.Request));
                // Deserialize takes the whole buffer, so UserId, Id and MType must survive the
                // header encoding.
                var back = (ServicePacket)Protocol.Deserialize(bytes, 0, bytes.Length);
                Assert.Equal((42L, (ushort)7, ServicePacket.MessageType.Request), (back.UserId, back.Id, back.MType));
                return back.Body;
            }

            Assert.Equal(new byte[] { 1, 2, 3 }, RoundTrip("Types.Bin", new byte[] { 1, 2, 3 }));
            Assert.Equal(123456, RoundTrip("Types.Int", 123456));
            Assert.Equal("héllo", RoundTrip("Types.Str", "héllo"));
            Assert.Equal(true, RoundTrip("Types.Bool", true));
            Assert.Equal("{\"a\":[1,2]}", ((JSONObject)RoundTrip("Types.Json", new JSONObject("{\"a\":[1,2]}"))).Print(false));
            Assert.Equal("note", ((Note)RoundTrip("Types.Proto", new Note { Text = "note", Count = 2 })).Text);

            var segments = Packet("Types.Str", "abc", ServicePacket.MessageType.Request).Serialize();
            Assert.Equal(ServicePacket.BaseHeadLen, segments[0].Count);
            var raw = Bytes(Packet("Types.Str", "abc", ServicePacket.MessageType.Request));
            // The first four bytes hold the whole packet length, big-endian, header included.
            Assert.Equal(raw.Length, NetworkBitConverter.ToInt32(raw, 0));
            Assert.Equal(0, raw[18] & (int)ServicePacket.Flag.CompressBit);

            var exact = new string('x', 1024);
            // A 1024-character body is left uncompressed; 1025 characters sets bit 0x40 of flag
            // byte 18 and shrinks the packet.
            Assert.Equal(0, Bytes(Packet("Types.Str", exact, ServicePacket.MessageType.Request))[18] & 0x40);
            var large = new string('x', 1025);
            var packed = Bytes(Packet("Types.Str", large, ServicePacket.MessageType.Request));
            Assert.Equal(0x40, packed[18] & 0x40);
            Assert.True(packed.Length < 1025);
            Assert.Equal(large, RoundTrip("Types.Str", large));
        }

        [Fact]
        public void ConnectionJoinsSplitPacketsAndClosesOnBadLength()
        {
            // Port 1 is never connected; ClientManager is only used here for its dispatcher and
            // packet queue.
            var client = new ClientManager(new IPEndPoint(IPAddress.Loopback, 1), Protocol);
            var connection = new ServiceConnection(new Socket(SocketType.Stream, ProtocolType.Tcp), client, client.Client.Dispatcher);
            var big = new string('y', 9000);
            var stream = new[] { "p1", "p2", big, "p3" }
                .SelectMany(text => Bytes(Packet("Echo.Said", text, ServicePacket.MessageType.Notify, false))).ToArray();
            // The cuts cover the stream without gaps or overlap (0–21, 21–23, 23–28, 28–9028,
            // 9028–end), splitting headers and the 9000-character body across calls.
            foreach (var cut in new[] { (0, 21), (21, 2), (23, 5), (28, 9000), (9028, stream.Length - 9028) })
                connection.OnReceived(stream, cut.Item1, cut.Item2);
            client.ProcessPackets();
            // Heard is shared with other tests, so it is locked and only its last four entries are
            // compared.
            lock (EchoCallback.Heard)
                Assert.Equal(new[] { "p1", "p2", big, "p3" }, EchoCallback.Heard.Skip(EchoCallback.Heard.Count - 4));

            // A peer that sends a length below the minimum is dropped.
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            var bad = new ClientManager((IPEndPoint)peer.LocalEndpoint, Protocol);
            bad.Client.ReconnectInterval = 0;
            var disconnected = false;
            bad.Events.OnConnected = (ok, message) => { };
            bad.Events.OnDisconnected = () => disconnected = true;
            bad.Connect((IPEndPoint)peer.LocalEndpoint);
            using (var socket = peer.AcceptSocket())
            {
                // A length of 5 is below the minimum packet size, so the connection is closed.
                socket.Send(new byte[] { 0, 0, 0, 5 });
                // ProcessPackets is passed in so queued events, including the disconnect, are
                // dispatched while waiting.
                WaitFor(() => disconnected, bad.ProcessPackets);
            }

            // Authed while a send is in flight leaves the queued packet until that send is done.
            var sender = new TcpClient();
            sender.Connect((IPEndPoint)peer.LocalEndpoint);
            var link = new AsyncServiceConnection(sender.Client, new TestServer(), null);
            link.InitSocketAsyncEventArgs(new SocketAsyncEventArgs(), new SocketAsyncEventArgs());
            // A 16 MiB body keeps the first send in progress when the second packet is queued and
            // Authed is called.
            var first = Packet("Types.Bin", new byte[16 << 20], ServicePacket.MessageType.Notify, false);
            var second = Packet("Echo.Said", "second", ServicePacket.MessageType.Notify, false);
            var expected = Bytes(first).Concat(Bytes(second)).ToArray();
            Assert.True(link.SendAsync(first));
            Assert.True(link.SendAsync(second));
            link.Authed();
            using (var receiver = peer.AcceptTcpClient())
            {
                var received = new byte[expected.Length];
                receiver.GetStream().ReadTimeout = 5000;
                // The receiver must read both packets whole and in their original order; any
                // reordering or loss fails the byte comparison.
                receiver.GetStream().ReadExactly(received, 0, received.Length);
                Assert.Equal(expected, received);
            }
            sender.Close();
            peer.Stop();
        }

        [Fact]
        public void NetworkBitConverterIsBigEndian()
        {
            var buffer = new byte[8];
            NetworkBitConverter.GetBytes(0x0102030405060708L, buffer, 0);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, buffer);
            Assert.Equal(0x0102030405060708L, NetworkBitConverter.ToInt64(buffer, 0));
            Assert.Equal(0x0102030405060708UL, NetworkBitConverter.ToUint64(buffer, 0));
            // Reading again and comparing the buffer shows the reads leave it unchanged.
            Assert.Equal(0x0102030405060708UL, NetworkBitConverter.ToUint64(buffer, 0));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, buffer);
            Assert.Equal(new byte[] { 1, 2 }, NetworkBitConverter.GetBytes((short)0x0102));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, NetworkBitConverter.GetBytes(0x01020304));
            Assert.Equal(buffer, NetworkBitConverter.GetBytes(0x0102030405060708L));
            NetworkBitConverter.GetBytes((ushort)0xABCD, buffer, 1);
            Assert.Equal(0xABCD, NetworkBitConverter.ToUint16(buffer, 1));
            // -2 is stored as FF FF FF FE, so its first two bytes read as Int16 -1 and all four as
            // UInt32 0xFFFFFFFE.
            NetworkBitConverter.GetBytes(-2, buffer, 0);
            Assert.Equal(-2, NetworkBitConverter.ToInt32(buffer, 0));
            Assert.Equal(-1, NetworkBitConverter.ToInt16(buffer, 0));
            Assert.Equal(0xFFFFFFFE, NetworkBitConverter.ToUint32(buffer, 0));
        }

        [Fact]
        public void RegistriesTrackConnectionsAndServerLinks()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var peers = new List<TcpClient>();
            var manager = new ConnectionManager();

            AsyncServiceConnection Accept()
            {
                var peer = new TcpClient();
                peer.Connect((IPEndPoint)listener.LocalEndpoint);
                peers.Add(peer);
                // Each accepted socket is wrapped and numbered by the manager; ids start at
                // 1,000,000,000.
                return new AsyncServiceConnection(listener.AcceptSocket(), new TestServer(), null) { Id = manager.NextConnectionId() };
            }

            ServerLoadInfo Info(int id, int load) =>
                new ServerLoadInfo { Cluster = new Cluster { Id = 1 }, Id = id, Name = "game" + id, Type = "game", Load = load, Capacity = 10 };

            var a = Accept();
            var b = Accept();
            var c = Accept();
            Assert.Equal(1000000000, a.Id);
            foreach (var connection in new[] { a, b, c }) manager.Add(connection);
            Assert.Equal(3, manager.Count);
            Assert.Same(a, manager.GetConnection(a.Id));
            Assert.Same(a, manager.GetConnection(a.RemoteEndPoint));

            manager.AddClient(b, Info(101, 5));
            manager.AddClient(c, Info(102, 2));
            Assert.Same(b, manager.GetConnection(101));
            Assert.Equal(2, manager.GeTypedClientCount("game"));
            // c has load 2 against b's 5 and is chosen; the request of 1 raises its load to 3.
            Assert.Same(c, manager.SelectClient("game", 1));
            Assert.Equal(3, c.ServerInfo.Load);
            // Both would exceed capacity 10 (5 + 8 = 13, 3 + 8 = 11), so no client is selected.
            Assert.Null(manager.SelectClient("game", 8));
            Assert.Null(manager.SelectClient("db"));
            Assert.Contains(manager.RandomClient("game"), new[] { b, c });
            // a never registered server info, so setting its load fails.
            Assert.False(manager.SetLoad(a, 1, 10));
            Assert.True(manager.SetLoad(b, 9, 10));
            manager.SetLoad(b, 4, 10);
            // The load falls back to 4 while MaxLoad keeps the peak of 9.
            Assert.Equal((4, 9), (b.ServerInfo.Load, b.ServerInfo.MaxLoad));

            // Moving id 101 to a sets b's id to 0 and leaves one typed game client.
            manager.ResetConnectionId(a, 101);
            Assert.Equal(0, b.Id);
            Assert.Same(a, manager.GetConnection(101));
            Assert.Equal(1, manager.GeTypedClientCount("game"));
            Assert.True(manager.Remove(c));
            // A second Remove of the same connection reports false.
            Assert.False(manager.Remove(c));
            Assert.Equal(0, manager.GeTypedClientCount("game"));

            // A server that registers again on a new link evicts its old link, whose close then
            // leaves the new one in place.
            var d = Accept();
            manager.Add(d);
            manager.AddClient(c, Info(102, 2));
            // d registers server 102 after c did and takes its place; removing c later must not
            // clear d's entry.
            manager.AddClient(d, Info(102, 2));
            manager.Remove(c);
            Assert.Same(d, manager.GetConnection(102));
            Assert.Same(d, manager.SelectClient("game"));

            var clients = new ServiceClientManager();
            AsyncServiceClient Client(string name, string type) =>
                new AsyncServiceClient(new IPEndPoint(IPAddress.Loopback, 1), new ClientDispatcher(Protocol, typeof(ServerCallbackBase)))
                    { Name = name, Type = type };
            var g1 = Client("g1", "game");
            foreach (var client in new[] { g1, Client("g2", "game"), Client("d1", "db") }) clients.AddClient(client);
            Assert.Same(g1, clients.GetClient("g1"));
            var games = new List<string>();
            clients.EachClient("game", client => games.Add(client.Name));
            Assert.Equal(new List<string> { "g1", "g2" }, games);
            var newer = Client("g1", "game");
            clients.AddClient(newer);
            // Removing the replaced g1 leaves the newer client under that name; only removing
            // newer clears it.
            clients.RemoveClient(g1);
            Assert.Same(newer, clients.GetClient("g1"));
            clients.RemoveClient(newer);
            Assert.Null(clients.GetClient("g1"));
            clients.DisconnectClients();

            peers.ForEach(peer => peer.Close());
            listener.Stop();
        }

        [Fact]
        public void PoolsQueueAndHandOutBuffers()
        {
            // Capacity 2 with first-in, first-out order; Dequeue on an empty pool throws.
            var packets = new ShmPacketPool(2);
            var first = new ServicePacket(Protocol);
            Assert.True(packets.IsEmpty());
            packets.Enqueue(null, first);
            packets.Enqueue(null, new ServicePacket(Protocol));
            Assert.True(packets.IsFull());
            Assert.Same(first, packets.Dequeue().Packet);
            packets.Clear();
            Assert.True(packets.IsEmpty());
            Assert.False(packets.IsFull());
            Assert.Throws<InvalidOperationException>(() => packets.Dequeue());

            var args = new SocketAsyncEventArgsPool(2);
            // An empty args pool returns null instead of throwing.
            Assert.Null(args.Pop());
            var arg = new SocketAsyncEventArgs();
            args.Push(arg);
            Assert.Equal(1, args.Count);
            Assert.Same(arg, args.Pop());

            // 12 bytes in 4-byte slices give three slices of one shared array, at offsets 0, 4 and
            // 8; a fourth request fails.
            var buffers = new BufferManager(3 * 4, 4);
            var slices = Enumerable.Range(0, 3).Select(_ => new SocketAsyncEventArgs()).ToList();
            Assert.All(slices, slice => Assert.True(buffers.SetBuffer(slice)));
            Assert.Equal(new[] { 0, 4, 8 }, slices.Select(slice => slice.Offset));
            Assert.All(slices, slice => Assert.Same(slices[0].Buffer, slice.Buffer));
            Assert.False(buffers.SetBuffer(new SocketAsyncEventArgs()));
        }
    }
}
