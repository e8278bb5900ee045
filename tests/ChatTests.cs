/*
 * xUnit tests drive a Server and real Clients over loopback, each test on its own port.
 * StartServer must run first, because Join and JoinRaw take the port from the stored server.
 * Connect wires each Client's events into a Peer's flags and queues. WaitFor then polls those for
 * up to five seconds, since events arrive on other threads. RawPeer speaks the length-prefixed
 * wire format directly, to send renames and unknown codes and to play a server. Dispose stops the
 * server and every Client created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ChatService.Tests
{
    /// <summary>
    /// Each test runs a Server on its own loopback port; Dispose stops it and every Client the test made,
    /// so no reader thread is left spinning.
    /// </summary>
    public class ChatTests : IDisposable
    {
        /// <summary>
        /// Set by StartServer; Join, JoinRaw and Dispose read it. A test that starts several
        /// servers keeps only the last here.
        /// </summary>
        private Server xServer;
        /// <summary>
        /// Every Client from Connect is added here, so Dispose disconnects it even when an assert
        /// fails midway.
        /// </summary>
        private readonly List<Client> xClients = new List<Client>();

        public void Dispose()
        {
            // Null when the test never started a server.
            if (xServer != null)
                xServer.Disconnect();
            foreach (Client i in xClients)
                i.Disconnect();
        }

        #region Helpers
        private static void WaitFor(Func<bool> Condition)
        {
            // SpinUntil keeps calling the condition until it returns true or 5000 ms pass. A false
            // result becomes a failed assert rather than a hung test.
            Assert.True(SpinWait.SpinUntil(Condition, 5000), "timed out");
        }

        private Server StartServer(ushort Port)
        {
            xServer = new Server("Hub", Port);
            xServer.Connect();
            Assert.True(xServer.Connected);
            return xServer;
        }

        /// <summary>
        /// A Client that has started to connect, with queues of what it raised
        /// </summary>
        private class Peer
        {
            /// <summary>
            /// The fields below are written from Client event threads and read by the test through
            /// WaitFor.
            /// </summary>
            public Client Chat;
            public ConcurrentQueue<string[]> Messages = new ConcurrentQueue<string[]>();
            public ConcurrentQueue<string[]> Descriptions = new ConcurrentQueue<string[]>();
            /// <summary>
            /// Stays null until WhenDisconnected is raised; tests wait on it to see a refusal, ban
            /// or close.
            /// </summary>
            public string Reason;
            public bool Joined;
        }

        /// <summary>
        /// Returns as soon as connecting starts, without waiting for acceptance, so refusal tests
        /// can use it and then wait on Reason.
        /// </summary>
        private Peer Connect(int Port, string Name)
        {
            Peer xPeer = new Peer { Chat = new Client(IPAddress.Loopback, Port, Name) };
            xPeer.Chat.WhenConnected += () => xPeer.Joined = true;
            xPeer.Chat.WhenMessaged += m => xPeer.Messages.Enqueue(m);
            xPeer.Chat.WhenDescripted += d => xPeer.Descriptions.Enqueue(d);
            xPeer.Chat.WhenDisconnected += r => xPeer.Reason = r;
            // Recorded before Connect so the Client is disconnected on Dispose even if Connect
            // throws.
            xClients.Add(xPeer.Chat);
            xPeer.Chat.Connect();
            return xPeer;
        }

        private Peer Join(string Name)
        {
            Peer xPeer = Connect(xServer.Port, Name);
            // Waits on both sides, the client's WhenConnected and the server's user list, since
            // either may finish first.
            WaitFor(() => xPeer.Joined && xServer.GetUser(Name) != null);
            return xPeer;
        }

        private static string[] Next(ConcurrentQueue<string[]> Queue)
        {
            string[] xItem = null;
            // TryDequeue removes an item only on the call that returns true, so each Next consumes
            // exactly the oldest item.
            WaitFor(() => Queue.TryDequeue(out xItem));
            return xItem;
        }

        /// <summary>
        /// ConnectRequest/Success with the server's name: the reply to an accepted name
        /// </summary>
        private static readonly byte[] Welcome = Packet(Codes.ConnectRequest, Encoding.ASCII.GetBytes("\x02Hub"));

        private static byte[] Packet(Codes Code, params byte[] Data)
        {
            // Builds the code byte followed by the data, with no length prefix. RawPeer.Send adds
            // that. Packet(Codes.Note, 7) gives two bytes: the code, then 7.
            return new[] { (byte)Code }.Concat(Data).ToArray();
        }

        /// <summary>
        /// Length-prefixed packets over a plain socket, for what Client cannot send
        /// </summary>
        private class RawPeer
        {
            private readonly TcpClient xConnection;
            private readonly NetworkStream xStream;
            private readonly BinaryReader xReader;
            public RawPeer(TcpClient Connection)
            {
                xConnection = Connection;
                xStream = Connection.GetStream();
                xReader = new BinaryReader(xStream);
            }
            public void Send(byte[] Data)
            {
                // Two writes with a pause between, so the reader sees a packet that is split on the way
                byte[] xPacket = BitConverter.GetBytes(Data.Length).Concat(Data).ToArray();
                xStream.Write(xPacket, 0, xPacket.Length / 2);
                Thread.Sleep(100);
                xStream.Write(xPacket, xPacket.Length / 2, xPacket.Length - xPacket.Length / 2);
            }
            public byte[] Receive()
            {
                // Mono's blocking reads ignore ReceiveTimeout, so wait for the packet first
                WaitFor(() => xConnection.Available > 0);
                // BinaryReader reads the 4-byte length little-endian, then that many bytes.
                // ReadBytes returns fewer if the stream ends first.
                return xReader.ReadBytes(xReader.ReadInt32());
            }
        }

        private RawPeer JoinRaw(string Name)
        {
            // Handshake: the server speaks first with a ConnectRequest carrying the Request
            // reason. The peer answers with its name and expects Welcome back.
            RawPeer xPeer = new RawPeer(new TcpClient("127.0.0.1", xServer.Port));
            Assert.Equal(Packet(Codes.ConnectRequest, (byte)ReasonCodes.Request), xPeer.Receive());
            xPeer.Send(Packet(Codes.ConnectRequest, Encoding.ASCII.GetBytes(Name)));
            Assert.Equal(Welcome, xPeer.Receive());
            return xPeer;
        }
        #endregion

        [Fact]
        public void ClientJoinsServer()
        {
            Server xHub = StartServer(47101);
            User xNew = null;
            xHub.WhenNewConnection += u => xNew = u;
            Peer xAlice = Join("alice");

            Assert.Equal("Hub", xAlice.Chat.ServerName);
            Assert.True(xAlice.Chat.Connected);
            WaitFor(() => xNew != null);
            User xUser = Assert.Single(xHub.Users);
            Assert.Same(xNew, xUser);
            Assert.Equal("alice", xUser.UserName);
            Assert.Equal(IPAddress.Loopback, xUser.Address);
            // Name lookup ignores case; lookup by address finds the same user.
            Assert.Same(xUser, xHub.GetUser("ALICE"));
            Assert.Same(xUser, xHub.GetUser(IPAddress.Loopback));

            // Users join on their own threads while another thread looks through the list
            bool xDone = false;
            Exception xError = null;
            // Any exception GetUser throws while bob and carol are being added is captured and
            // asserted null after the joins.
            Thread xLookup = new Thread(() => { try { while (!xDone) xHub.GetUser("nobody"); } catch (Exception e) { xError = e; } });
            xLookup.Start();
            Join("bob");
            Join("carol");
            xDone = true;
            xLookup.Join();
            Assert.Null(xError);
            Assert.Equal(3, xHub.Users.Length);
        }

        [Fact]
        public void NameTakenOrServersIsRefused()
        {
            Server xHub = StartServer(47102);
            Join("alice");
            // Both are expected to be refused with NameUsed: "ALICE" differs only in case from a
            // present user, and "h u b" only in case and spaces from the server's name.
            Peer xTaken = Connect(47102, "ALICE");
            Peer xServerNamed = Connect(47102, "h u b");

            WaitFor(() => xTaken.Reason != null && xServerNamed.Reason != null);
            Assert.Equal("NameUsed", xTaken.Reason);
            Assert.Equal("NameUsed", xServerNamed.Reason);
            Assert.Equal(new[] { "alice" }, xHub.Users.Select(u => u.UserName));
        }

        [Fact]
        public void MessageIsRelayedToEveryClient()
        {
            Server xHub = StartServer(47103);
            ConcurrentQueue<string[]> xReceived = new ConcurrentQueue<string[]>();
            xHub.WhenMessageReceived += m => xReceived.Enqueue(m);
            Peer xAlice = Join("alice"), xBob = Join("bob");

            xAlice.Chat.SendMessage("hello");
            Assert.Equal(new[] { "alice", "hello" }, Next(xAlice.Messages));
            Assert.Equal(new[] { "alice", "hello" }, Next(xBob.Messages));
            Assert.Equal(new[] { "alice", "hello" }, Next(xReceived));

            // The test expects the empty message to reach no one, as bob's next message is "next".
            xAlice.Chat.SendMessage("");
            xAlice.Chat.SendMessage("next");
            Assert.Equal(new[] { "alice", "next" }, Next(xBob.Messages));
        }

        [Fact]
        public void DescriptionsReachEveryClient()
        {
            Server xHub = StartServer(47104);
            Peer xAlice = Join("alice"), xBob = Join("bob");

            // The C# literal is the text \\away; the test expects it to arrive as a description
            // "away", not as a message.
            xAlice.Chat.SendMessage("\\\\away");
            Assert.Equal(new[] { "alice", "away" }, Next(xAlice.Descriptions));
            Assert.Equal(new[] { "alice", "away" }, Next(xBob.Descriptions));
            xBob.Chat.SendDescription("busy");
            Assert.Equal(new[] { "bob", "busy" }, Next(xAlice.Descriptions));

            // With true the description carries the server name; with false the sender field is a
            // single space.
            xHub.SendDescription("open", true);
            Assert.Equal(new[] { "Hub", "open" }, Next(xAlice.Descriptions));
            xHub.SendDescription("quiet", false);
            Assert.Equal(new[] { " ", "quiet" }, Next(xAlice.Descriptions));
        }

        [Fact]
        public void ServerMessagesReachAllOrOne()
        {
            Server xHub = StartServer(47105);
            Peer xAlice = Join("alice"), xBob = Join("bob");

            xHub.SendMessage("to all");
            Assert.Equal(new[] { "Hub", "to all" }, Next(xAlice.Messages));
            Assert.Equal(new[] { "Hub", "to all" }, Next(xBob.Messages));

            xHub.SendPersonalMessage("to bob", xHub.GetUser("bob"));
            Assert.Equal(new[] { "Hub", "to bob" }, Next(xBob.Messages));
            // Alice's next message is "last", so "to bob" never reached her queue.
            xHub.SendMessage("last");
            Assert.Equal(new[] { "Hub", "last" }, Next(xAlice.Messages));
        }

        [Fact]
        public void PopupShowsMessageBox()
        {
            Server xHub = StartServer(47106);
            Join("alice");

            // The client runs in the test process, so the popup appears in Application.OpenForms.
            xHub.SendAction(Action.PopupMessage, Encoding.ASCII.GetBytes("look"), xHub.GetUser("alice"));
            Form xBox = null;
            WaitFor(() => (xBox = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null && xBox.IsHandleCreated);
            // The form belongs to the client's UI thread, so Close must run there through Invoke.
            xBox.Invoke(new MethodInvoker(xBox.Close));
            WaitFor(() => Application.OpenForms.Count == 0);
        }

        [Fact]
        public void BanRefusesAddressUntilUnban()
        {
            Server xHub = StartServer(47107);
            Peer xAlice = Join("alice");

            // The ban reason reaches the client as its disconnect Reason.
            xHub.BanUser("alice", "spam");
            WaitFor(() => xAlice.Reason != null);
            Assert.Equal("spam", xAlice.Reason);
            Assert.Empty(xHub.Users);
            Assert.Equal("alice", Assert.Single(xHub.Banned).UserName);

            // Refused with Banned under a new name from the same loopback address, so the ban
            // applies to the address, not the name.
            Peer xAgain = Connect(47107, "carol");
            WaitFor(() => xAgain.Reason != null);
            Assert.Equal("Banned", xAgain.Reason);
            Assert.Empty(xHub.Users);

            // Unban by name ignores case and succeeds only once.
            Assert.True(xHub.Unban("ALICE"));
            Assert.False(xHub.Unban("alice"));
            Join("carol");
        }

        [Fact]
        public void BanByAddressIndexOrInstance()
        {
            Server xHub = StartServer(47108);
            Peer xFirst = Join("first"), xSecond = Join("second"), xThird = Join("third");

            // All three users share the loopback address, yet each ban is expected to remove one
            // user. After "first" goes, index 0 refers to "second".
            xHub.BanUser(IPAddress.Loopback, "by ip");
            xHub.BanUser(0, "by index");
            User xLast = xHub.GetUser("third");
            xHub.BanUser(xLast, "by instance");
            WaitFor(() => xFirst.Reason != null && xSecond.Reason != null && xThird.Reason != null);
            Assert.Equal(new[] { "by ip", "by index", "by instance" }, new[] { xFirst.Reason, xSecond.Reason, xThird.Reason });
            Assert.Empty(xHub.Users);
            Assert.Equal(3, xHub.Banned.Length);

            // Unbanning the same instance a second time finds nothing and returns false.
            Assert.True(xHub.Unban(xLast));
            Assert.False(xHub.Unban(xLast));
        }

        [Fact]
        public void ClientLeaves()
        {
            Server xHub = StartServer(47109);
            User xRemoved = null;
            xHub.WhenUserRemoved += u => xRemoved = u;
            Peer xAlice = Join("alice");
            User xUser = xHub.GetUser("alice");

            xAlice.Chat.Disconnect();
            // Asserted without waiting: Disconnect raises WhenDisconnected and clears Connected
            // before it returns.
            Assert.Equal("User Request", xAlice.Reason);
            Assert.False(xAlice.Chat.Connected);
            WaitFor(() => xRemoved != null);
            Assert.Same(xUser, xRemoved);
            Assert.Empty(xHub.Users);

            // The same Client joins again
            xAlice.Joined = false;
            // The same Client object can connect again after Disconnect.
            xAlice.Chat.Connect();
            WaitFor(() => xAlice.Joined && xHub.GetUser("alice") != null);
        }

        [Fact]
        public void ServerStopTellsEveryClient()
        {
            // Several rounds, as a user that is closed before it is told loses the race only at times
            for (ushort xPort = 47120; xPort < 47125; xPort++)
            {
                Server xHub = StartServer(xPort);
                ConcurrentQueue<User> xRemoved = new ConcurrentQueue<User>();
                xHub.WhenUserRemoved += u => xRemoved.Enqueue(u);
                Peer xAlice = Join("alice"), xBob = Join("bob");

                xHub.Disconnect();
                WaitFor(() => xAlice.Reason != null && xBob.Reason != null);
                Assert.Equal("Server Closed", xAlice.Reason);
                Assert.Equal("Server Closed", xBob.Reason);
                Assert.Empty(xHub.Users);
                Assert.False(xHub.Connected);
                // Users are removed in no fixed order, so the names are sorted before comparing.
                Assert.Equal(new[] { "alice", "bob" }, xRemoved.Select(u => u.UserName).OrderBy(n => n));
            }

            // A stopped server starts again
            xServer.Connect();
            Assert.True(xServer.Connected);
        }

        [Fact]
        public void RenameToFreeNameOrTakenName()
        {
            Server xHub = StartServer(47111);
            int xChanged = -1;
            User xRemoved = null;
            xHub.WhenNameChanged += i => xChanged = i;
            xHub.WhenUserRemoved += u => xRemoved = u;
            // zed joins before alice, so it is Users[0].
            RawPeer xZed = JoinRaw("zed");
            Join("alice");

            // A ConnectRequest from a user already joined is taken as a rename. A free name gets
            // Welcome again and raises WhenNameChanged with index 0.
            xZed.Send(Packet(Codes.ConnectRequest, Encoding.ASCII.GetBytes("zara")));
            Assert.Equal(Welcome, xZed.Receive());
            Assert.Equal(0, xChanged);
            Assert.Equal("zara", xHub.Users[0].UserName);

            // A taken name gets ConnectRequest with the Unknown reason, and the user is removed
            // rather than keeping its old name.
            xZed.Send(Packet(Codes.ConnectRequest, Encoding.ASCII.GetBytes("alice")));
            Assert.Equal(Packet(Codes.ConnectRequest, (byte)ReasonCodes.Unknown), xZed.Receive());
            WaitFor(() => xRemoved != null);
            Assert.Equal("zara", xRemoved.UserName);
            Assert.Equal(new[] { "alice" }, xHub.Users.Select(u => u.UserName));
        }

        [Fact]
        public void PingIsAnsweredAndUnknownCodesAreRaised()
        {
            Server xHub = StartServer(47112);
            byte[] xServerGot = null, xClientGot = null;
            xHub.WhenUnknownReached += d => xServerGot = d;
            Peer xAlice = Join("alice");
            xAlice.Chat.WhenUnknownReached += d => xClientGot = d;
            RawPeer xZed = JoinRaw("zed");

            // The client raises WhenUnknownReached with the whole packet, code byte included; the
            // server does the same at 420.
            xHub.SendBytes(Packet(Codes.Note, 7));
            WaitFor(() => xClientGot != null);
            Assert.Equal(Packet(Codes.Note, 7), xClientGot);
            xZed.Send(Packet(Codes.Note, 9));
            WaitFor(() => xServerGot != null);
            Assert.Equal(Packet(Codes.Note, 9), xServerGot);

            // Bob connects to a plain listener, so the test plays the server. The client answers a
            // Ping with a Ping, and an Action Disconnect ends its connection.
            TcpListener xListener = new TcpListener(IPAddress.Loopback, 47113);
            xListener.Start();
            Peer xBob = Connect(47113, "bob");
            RawPeer xHost = new RawPeer(xListener.AcceptTcpClient());
            // Stopping the listener closes no accepted connection, so xHost stays usable.
            xListener.Stop();
            xHost.Send(Packet(Codes.Ping));
            Assert.Equal(Packet(Codes.Ping), xHost.Receive());
            xHost.Send(Packet(Codes.Action, (byte)Action.Disconnect));
            WaitFor(() => xBob.Reason != null);
        }

        [Fact]
        public void SendingToAbsentUserIsIgnored()
        {
            Server xHub = StartServer(47114);
            Peer xAlice = Join("alice");

            // GetUser returns null for an absent name; both sends are expected to do nothing and
            // leave alice connected.
            xHub.SendPersonalMessage("hi", xHub.GetUser("nobody"));
            xHub.SendAction(Action.PopupMessage, null, xHub.GetUser("nobody"));
            Assert.Single(xHub.Users);
            xHub.SendMessage("still here");
            Assert.Equal(new[] { "Hub", "still here" }, Next(xAlice.Messages));
        }
    }
}
