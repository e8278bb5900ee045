using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace ChatService
{
    public class Server
    {
        #region Definitions and Declerations
        private List<User> xUsers;
        private List<User> xBanned;
        internal Socket xServer;
        private string xServerName;
        internal bool connected = false;
        private Thread Listener;
        private ushort port;
        /// <summary>
        /// Callers receive a copy taken under the lock. Loops over Users can therefore call
        /// UserKill, which removes from the live list.
        /// </summary>
        public User[] Users { get { lock (xUsers) return xUsers.ToArray(); } }
        public User[] Banned { get { return xBanned.ToArray(); } }
        public string ServerName { get { return xServerName; } }
        public int Port { get { return port; } }
        public bool Connected { get { return connected; } }
        #endregion
        public Server(string ServerName, ushort Port)
        {
            xUsers = new List<User>();
            xBanned = new List<User>();
            xServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            xServer.ExclusiveAddressUse = false;
            xServerName = ServerName;
            port = Port;
        }
        #region Connection Methods

        /// <summary>
        /// Starts Listening for Connections
        /// </summary>
        public void Connect()
        {
            if (connected)
                return;
            // A bind or listen failure is swallowed. Callers must check Connected afterwards.
            try
            {
                xServer.Bind(new IPEndPoint(IPAddress.Any, Port));
                xServer.Listen(10);
                // The flag is set before the thread starts because Listen loops only while it is
                // true.
                connected = true;
                Listener = new Thread(Listen);
                Listener.Start();
            }
            catch
            {
                connected = false;
            }
        }
        /// <summary>
        /// Disconntcts All Users then closes Server
        /// </summary>
        public void Disconnect()
        {
            if (!connected)
                return;
            // UserKill takes this same lock again, which Monitor allows on the same thread. The
            // loop relies on each UserKill removing xUsers[0].
            lock (xUsers)
                while (xUsers.Count > 0)
                {
                    SendAction(Action.Disconnect, ASCIIEncoding.ASCII.GetBytes("Server Closed"), xUsers[0]);
                    try { UserKill(xUsers[0]); }
                    catch { }
                }
            connected = false;
            Listener.Abort();
            xServer.Close();
            // A closed socket cannot bind again, so a fresh one lets Connect be called again.
            xServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            xServer.ExclusiveAddressUse = false;
        }
        /// <summary>
        /// Used for Threading Listening
        /// </summary>
        private void Listen()
        {
            while (connected)
            {
                Socket xClient;
                // Accept errors are skipped, and the loop re-checks connected.
                try { xClient = xServer.Accept(); }
                catch { continue; }
                // New connections start with an empty name and stay out of xUsers until
                // UserRequest accepts a name, so broadcasts skip them.
                User xNewUser = new User("", ((IPEndPoint)xClient.RemoteEndPoint).Address, this);
                xNewUser.xStream  = new ChatIO(new NetworkStream(xClient));
                xNewUser.StartListen();
            }
            Thread.CurrentThread.Abort();
        }
        #endregion
        #region Send Methods
        /// <summary>
        /// Sends A ping
        /// </summary>
        /// <param name="Instance"></param>
        private void SendPing( User Instance)
        {
            byte[] xPing = new byte[1];
            xPing[0] = (byte)Codes.Ping;
            SendBytes(xPing, Instance);
        }
        /// <summary>
        /// Sends User Action
        /// </summary>
        /// <param name="ActionCode">The Action Intended</param>
        /// <param name="ExtraData">Helping to be sent with the Action</param>
        /// <param name="Instance">User Action is sent too instead of all</param>
        public void SendAction(Action ActionCode, byte[] ExtraData, User Instance)
        {
            List<byte> builder = new List<byte>();
            builder.Add((byte)Codes.Action);
            builder.Add((byte)ActionCode);
            if (ExtraData != null)
                builder.AddRange(ExtraData);
            SendBytes(builder.ToArray(), Instance);
        }
        /// <summary>
        /// Sends information to all users connected
        /// </summary>
        /// <param name="Data">The Information to be sent</param>
        public void SendBytes(byte[] Data)
        {
            lock (xUsers)
            {
                for (int i = 0; i < xUsers.Count; i++)
                {
                    try { xUsers[i].xStream.WriteBytes(Data); }
                    catch { UserKill(xUsers[i--]); }
                }
                for (int i = 0; i < xUsers.Count; i++)
                {
                    try { xUsers[i].xStream.Flush(); }
                    catch { UserKill(xUsers[i--]); }
                }
            }
        }
        /// <summary>
        /// Sends information to a specific User
        /// </summary>
        /// <param name="Data">The data to be sent</param>
        /// <param name="Instance">User to receive data</param>
        public void SendBytes(byte[] Data, User Instance)
        {
            if (Instance == null)
                return;
            // A stream that can no longer read or write is dropped without trying the write.
            if (!Instance.xStream.Valid)
                UserKill(Instance);
            else
                try
                {
                    Instance.xStream.WriteBytes(Data);
                    Instance.xStream.Flush();
                }
                catch
                {
                    UserKill(Instance);
                }
        }
        #endregion
        #region Bans and Retreivels
        /// <summary>
        /// Bans a user from the Server
        /// </summary>
        /// <param name="Name">Name of User to ban</param>
        /// <param name="Reason">The reason of Ban</param>
        public void BanUser(string Name, string Reason)
        {
            BanUser(GetUser(Name), Reason);
        }
        public void BanUser(IPAddress IP, string Reason)
        {
            BanUser(GetUser(IP), Reason);
        }
        public void BanUser(int Index, string Reason)
        {
            // Only indexes past the end are ignored, so Index must not be negative.
            if (Index >= Users.Length)
                return;
            BanUser(xUsers[Index], Reason);
        }
        public void BanUser(User BanInstance, string Reason)
        {
            if (BanInstance == null)
                return;
            byte[] xReason = new byte[0];
            if (Reason != null && Reason != "")
                xReason = ASCIIEncoding.ASCII.GetBytes(Reason.ToCharArray());
            // The reason is sent before the kill so the client sees it. The ban is kept by IP
            // address, which UserRequest checks on later joins.
            SendAction(Action.Disconnect, xReason, BanInstance);
            UserKill(BanInstance);
            xBanned.Add(BanInstance);
        }

        /// <summary>
        /// Gets User Instance from name
        /// </summary>
        /// <param name="Name">User Name</param>
        /// <returns>User Instance on Previous Name</returns>
        public User GetUser(string Name)
        {
            // Matching ignores case. A null Name throws.
            foreach (User i in Users)
                if (i.UserName.ToLower() == Name.ToLower())
                    return i;
            return null;
        }

        /// <summary>
        /// Gets User Instance from IP
        /// </summary>
        /// <param name="IP">User IP Address</param>
        /// <returns>User Instance</returns>
        public User GetUser(IPAddress IP)
        {
            // With several users on one address, the first match is returned.
            foreach (User i in Users)
                if (IP.Equals(i.Address))
                    return i;
            return null;
        }
        #endregion
        #region Send Text Messages
        /// <summary>
        /// Updates the Descriptoin field for All Users
        /// </summary>
        /// <param name="Description">New Description</param>
        /// <param name="IncludeServerName">True sends the server name as the sender, False sends a blank name</param>
        public void SendDescription(string Description, bool IncludeServerName)
        {
            List<byte> Data = new List<byte>();//Codes[1] Name[...] \0 Description[...]
            Data.Add((byte)Codes.Description);
            // With IncludeServerName false the sender field is one space. For example, the frame
            // is 05 20 00 followed by the text.
            Data.AddRange(IncludeServerName ? ASCIIEncoding.ASCII.GetBytes(xServerName.ToCharArray()) : new byte[] { 0x20 });
            Data.Add(0);
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(Description.ToCharArray()));
            SendBytes(Data.ToArray());
        }
        /// <summary>
        /// Updates the Descriptoin field for a Specific Users
        /// </summary>
        /// <param name="Description">New Description</param>
        /// <param name="Instance">User Instance to send To</param>
        public void SendDescription(string Description, User Instance)
        {
            if (Instance == null)
                return;
            List<byte> Data = new List<byte>();//Codes[1] Name[...] \0 Description[...]
            Data.Add((byte)Codes.Description);
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(Instance.UserName.ToCharArray()));
            Data.Add(0);
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(Description.ToCharArray()));
            // This goes to every user. Instance only supplies the sender name.
            SendBytes(Data.ToArray());
        }
        /// <summary>
        /// Sends Message To All Users
        /// </summary>
        /// <param name="Message">Message to be sent</param>
        public void SendMessage(string Message)
        {
            List<byte> Data = new List<byte>();
            Data.Add((byte)Codes.Message);
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(xServerName.ToCharArray()));
            Data.Add(0);
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(Message.ToCharArray()));
            SendBytes(Data.ToArray());
        }
        /// <summary>
        /// Sends Message To A Specific User
        /// </summary>
        /// <param name="Message">Message To be sent</param>
        /// <param name="Instance">User to send message too</param>
        public void SendMessage(string Message, User Instance)
        {
            if (Instance == null)
                return;
            List<byte> Data = new List<byte>();
            Data.Add((byte)Codes.Message);
            string[] xCom = new string[] { Instance.UserName, Message };
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(xCom[0].ToCharArray()));
            Data.Add(0);
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(xCom[1].ToCharArray()));
            // This is a broadcast to everyone, with Instance as the sender. WhenMessageReceived
            // then gets [name, message].
            SendBytes(Data.ToArray());
            if (WhenMessageReceived != null)
                WhenMessageReceived(xCom);
        }
        /// <summary>
        /// Sends A personalized Message to A specific User
        /// </summary>
        /// <param name="Message">Message To Be Sent</param>
        /// <param name="Instance">User To Message too</param>
        public void SendPersonalMessage(string Message, User Instance)
        {
            List<byte> Data = new List<byte>();
            Data.Add((byte)Codes.Message);
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(xServerName.ToCharArray()));
            Data.Add(0);
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(Message.ToCharArray()));
            // Only Instance receives this. A null Instance is ignored by SendBytes.
            SendBytes(Data.ToArray(), Instance);
        }
        /// <summary>
        /// Unbans a specific User
        /// </summary>
        /// <param name="Instance">Banned User Instance</param>
        /// <returns>True if Succesful, False if Failed</returns>
        public bool Unban(User Instance)
        {
            return xBanned.Remove(Instance);
        }
        /// <summary>
        /// Unbans A specific user
        /// </summary>
        /// <param name="Name">User Name</param>
        /// <returns>True if Succesful, False if Failed</returns>
        public bool Unban(string Name)
        {
            for (int i = 0; i < xBanned.Count; i++)
                if (Name.ToLower() == xBanned[i].UserName.ToLower())
                {
                    // Only the first banned entry with that name is removed.
                    xBanned.RemoveAt(i--);
                    return true;
                }
            return false;
        }
        #endregion
        /// <summary>
        /// Validates Name Change
        /// </summary>
        /// <param name="Changer">User Instance to change name</param>
        /// <param name="Name">New Name</param>
        /// <returns>True if Succesful, False if Failed</returns>
        private bool NameChange(User Changer, string Name)
        {
            // Spaces and case are ignored against the server name, so "My Server" blocks
            // "myserver".
            if (xServerName.Replace(" ", "").ToLower() == Name.Replace(" ", "").ToLower())
                return false;
            foreach (User i in Users)
                if (i != Changer && i.UserName.ToLower() == Name.ToLower())
                    return false;
            Changer.xUserName = Name;
            if (WhenNameChanged != null)
                WhenNameChanged(xUsers.IndexOf(Changer));
            return true;
        }
        /// <summary>
        /// Makes a User disconnect
        /// </summary>
        /// <param name="Victim">User Instance</param>
        internal void UserKill(User Victim)
        {
            // The stream is closed first so the user's read loop stops getting data. The abort
            // comes last because, when this runs on the user's own thread, it ends that thread and
            // nothing after it would run.
            Victim.xStream.Close();
            lock (xUsers) xUsers.Remove(Victim);
            if (WhenUserRemoved != null)
                WhenUserRemoved(Victim);
            Victim.Listener.Abort();
        }
        /// <summary>
        /// Validates User Name Change Request
        /// </summary>
        /// <param name="xuser">User that wants to change name</param>
        /// <param name="Name">New Name</param>
        internal void UserRequest(User xuser, string Name)
        {
            List<byte> Data = new List<byte>();
            Data.Add((byte)Codes.ConnectRequest);
            if (Name.Replace(" ", "").ToLower() == xServerName.Replace(" ", "").ToLower())
            {
                Data.Add((byte)ReasonCodes.NameUsed);
                SendBytes(Data.ToArray(), xuser);
                return;
            }
            // Checks run in this order: server name, then already-listed users, then bans, then
            // acceptance. A user already in the list is treated as a rename and skips the ban
            // check.
            foreach (User i in Users)
                if (i == xuser)
                {
                    if (NameChange(i, Name))
                    {
                        Data.Add((byte)ReasonCodes.Success);
                        Data.AddRange(ASCIIEncoding.ASCII.GetBytes(xServerName));
                    }
                    else
                        Data.Add((byte)ReasonCodes.Unknown);
                    SendBytes(Data.ToArray(), i);
                    // Data[1] is the reason byte. A rejected rename is answered and then the user
                    // is disconnected.
                    if (Data[1] == (byte)ReasonCodes.Unknown)
                        UserKill(i);
                    return;
                }
                else if (i.UserName.ToLower() == Name.ToLower())
                {
                    Data.Add((byte)ReasonCodes.NameUsed);
                    SendBytes(Data.ToArray(), xuser);
                    return;
                }
            foreach (User i in xBanned)
                if (i.Address.Equals(xuser.Address))
                {
                    Data.Add((byte)ReasonCodes.Banned);
                    SendBytes(Data.ToArray(), xuser);
                    return;
                }
            xuser.xUserName = Name;
            Data.Add((byte)ReasonCodes.Success);
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(xServerName));
            // The user joins the list only after a name is accepted, and before the reply. If the
            // send fails, UserKill can then remove the user.
            lock (xUsers) xUsers.Add(xuser);
            SendBytes(Data.ToArray(), xuser);
            if (WhenNewConnection != null)
                WhenNewConnection(xuser);
        }

        internal void Unknown(byte[] Data)
        {
            if (WhenUnknownReached != null)
                WhenUnknownReached(Data);
        }
        #region Events
        public delegate void OnNewConnection(User Instance);
        public event OnNewConnection WhenNewConnection;
        public delegate void OnUnknownData(byte[] Data);
        public event OnUnknownData WhenUnknownReached;
        public delegate void OnNameChange(int Index);
        public event OnNameChange WhenNameChanged;
        public delegate void OnUserKill(User Victim);
        public event OnUserKill WhenUserRemoved;
        public delegate void OnMessageReceive(string[] Data);
        public event OnMessageReceive WhenMessageReceived;
        #endregion
    }
}
