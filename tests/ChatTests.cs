using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace ChatService.Tests
{
    /// <summary>
    /// Each test runs a Server on its own loopback port; Dispose stops it and every Client the test made,
    /// so no reader thread is left spinning.
    /// </summary>
    public class ChatTests : IDisposable
    {
        private Server xServer;
        private readonly List<Client> xClients = new List<Client>();

        public void Dispose()
        {
            if (xServer != null)
                xServer.Disconnect();
            foreach (Client i in xClients)
                i.Disconnect();
        }

        #region Helpers
        private static void WaitFor(Func<bool> Condition)
        {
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
            public Client Chat;
            public string Reason;
            public bool Joined;
        }

        private Peer Connect(int Port, string Name)
        {
            Peer xPeer = new Peer { Chat = new Client(IPAddress.Loopback, Port, Name) };
            xPeer.Chat.WhenConnected += () => xPeer.Joined = true;
            xPeer.Chat.WhenDisconnected += r => xPeer.Reason = r;
            xClients.Add(xPeer.Chat);
            xPeer.Chat.Connect();
            return xPeer;
        }

        private Peer Join(string Name)
        {
            Peer xPeer = Connect(xServer.Port, Name);
            WaitFor(() => xPeer.Joined && xServer.GetUser(Name) != null);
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
            Assert.Same(xUser, xHub.GetUser("ALICE"));
            Assert.Same(xUser, xHub.GetUser(IPAddress.Loopback));
        }
    }
}
