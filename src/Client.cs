/*
 * Connects to a chat server over TCP and runs a background thread that reads length-prefixed
 * packets through ChatIO and dispatches each one on its first byte in ParseInput, which raises
 * events or sends replies. The handshake is driven by the server: it sends ConnectRequest with
 * Request, the client answers with ConnectRequest and its user name, and a Success reply carrying
 * the server name raises WhenConnected. Outgoing chat text and descriptions are one code byte
 * followed by ASCII text. The connected flag is shared by the caller's thread and the reader
 * thread and is what stops ReadStream, so Disconnect clears it before waiting on the reader and
 * then swaps in a new socket so Connect can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace ChatService
{
    public class Client
    {
        /// <summary>
        /// Replaced with a new unconnected socket on every Disconnect, because a closed socket
        /// cannot be connected again.
        /// </summary>
        private Socket xConnection;
        private ChatIO xStream;
        private string xServerName, xUserName;
        private IPEndPoint xend;
        /// <summary>
        /// Read on the reader thread as its loop condition, so clearing it is what makes ReadStream
        /// return.
        /// </summary>
        private bool connected = false;
        private Thread Read;
        public string ServerName { get { return xServerName; } }
        public string UserName { get { return xUserName; } }
        public bool Connected { get { return connected; } }
        /// <summary>
        /// Only stores the endpoint and creates the socket; nothing is sent until Connect.
        /// </summary>
        public Client(IPAddress xAddress, int xPort, string xName)
        {
            xUserName = xName;
            xend = new IPEndPoint(xAddress, xPort);
             xConnection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
             xConnection.ExclusiveAddressUse = false;
        }
        #region Public Methods
        /// <summary>
        /// Connect to Server
        /// </summary>
        public void Connect()
        {
            // Calling again while connected does nothing.
            if (connected) return;
            // Blocks until the TCP connection is made; a failure throws to the caller and leaves
            // connected false.
            xConnection.Connect(xend);
            if (xConnection.Connected)
            {
                connected = true;
                // The stream is created before the reader thread starts because ReadStream uses
                // xStream at once.
                xStream = new ChatIO(new NetworkStream(xConnection));
                Read = new Thread(ReadStream);
                Read.Start();
            }
        }
        /// <summary>
        /// Disconnect Method Internal
        /// </summary>
        /// <param name="Reason">Reason to Disconnect</param>
        internal void Disconnect(string Reason)
        {
            // A second call does nothing, for example when a failed send inside the reader thread
            // has already disconnected.
            if (!connected)
                return;
            // Cleared before the join so the reader loop sees false and exits, letting Join
            // return.
            connected = false;
            // When this runs on the reader thread (a server kick or a failed send during parsing),
            // joining would wait on itself forever, so the join is skipped.
            if (Thread.CurrentThread != Read)
                Read.Join();
            xConnection.Close();
            xConnection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            xConnection.ExclusiveAddressUse = false;
            // Raised on whichever thread called Disconnect, which may be the reader thread.
            if (WhenDisconnected != null)
                WhenDisconnected(Reason);
            Read.Abort();
        }
 /// <summary>
 /// Disconnect from Server
 /// </summary>
        public void Disconnect()
        {
            if (!connected)
                return;
            // The two bytes Action, Disconnect tell the server to remove this user before the
            // local teardown.
            byte[] data = new byte[2];
            data[0] = (byte)Codes.Action;
            data[1] = (byte)Action.Disconnect;
            SendData(data);
            Disconnect("User Request");
        }
        /// <summary>
        /// Sends raw data to Server
        /// </summary>
        /// <param name="Data">Raw data to send</param>
        private void SendData(byte[] Data)
        {
            // Any write or flush exception ends the connection with the reason "Unknown Error";
            // the caller gets no exception.
            try
            {
                xStream.WriteBytes(Data);
                xStream.Flush();
            }
            catch
            {
                Disconnect("Unknown Error");
            }
        }
        /// <summary>
        /// Sends a normal chat message to the Server
        /// </summary>
        /// <param name="xMessage">Message Wanted to be sent</param>
        public void SendMessage(string xMessage)
        {
            // Null or empty text sends nothing.
            if (xMessage == null || xMessage == "")
                return;
            // Text starting with two backslash characters becomes a description: backslash,
            // backslash, "away" sends the description "away", while just the two backslashes sends
            // nothing because the remainder is empty.
            if (xMessage.Length > 1 && xMessage[0] == '\\' && xMessage[1] == '\\')
            {
                SendDescription(xMessage.Substring(2, xMessage.Length - 2));
            }
            else
            {
                List<byte> Data = new List<byte>();
                Data.Add((byte)Codes.Message);
                // ASCII encoding turns any non-ASCII character into '?'.
                Data.AddRange(ASCIIEncoding.ASCII.GetBytes(xMessage.ToCharArray()));
                SendData(Data.ToArray());
            }
        }
        /// <summary>
        /// Updates the Description at the Server
        /// </summary>
        /// <param name="Description"></param>
        public void SendDescription(string Description)
        {
            if (Description == null || Description == "")
                return;
            List<byte> Data = new List<byte>();
            Data.Add((byte)Codes.Description);
            Data.AddRange(ASCIIEncoding.ASCII.GetBytes(Description.ToCharArray()));
            SendData(Data.ToArray());
        }
        #endregion
        #region Events
        /// <summary>
        /// Message and description handlers get the text split on NUL; the server sends name, NUL,
        /// text, so index 0 is the sender and index 1 the text.
        /// </summary>
        public delegate void OnMessage(string[] Message);
        public event OnMessage WhenMessaged;
        public delegate void OnDescription(string[] Description);
        public event OnDescription WhenDescripted;
        public delegate void OnDisconnect(string Reason);
        public event OnDisconnect WhenDisconnected;
        public delegate void OnConnect();
        public event OnConnect WhenConnected;
        public delegate void OnUnknownData(byte[] Data);
        public event OnUnknownData WhenUnknownReached;
        #endregion
        #region Parse Methods
        /// <summary>
        /// Parses the Raw data given from Server then send it to correct Action
        /// </summary>
        /// <param name="Data">Raw Data to Parse</param>
        public void ParseInput(byte[] Data)
        {
            // ReadStream only passes non-empty arrays; a caller passing an empty one would fail on
            // Data[0].
            switch ((Codes)Data[0])
            {
                case Codes.ConnectRequest:
                    if (Data.Length == 1)
                        return;
                    switch ((ReasonCodes)Data[1])
                    {
                        // Success without a server name raises no event and leaves the state
                        // unchanged.
                        case ReasonCodes.Success:
                            if (Data.Length == 2)
                                Data[1] = (byte)ReasonCodes.Unknown;
                            else
                            {
                                // The server name is everything after the first two bytes, so
                                // ConnectRequest, Success, "Lobby" gives "Lobby".
                                xServerName = ASCIIEncoding.ASCII.GetString(Data, 2, Data.Length - 2);
                                connected = true;
                                if (WhenConnected != null)
                                    WhenConnected();
                            }
                            break;
                        // The server's opening Request is answered with ConnectRequest followed by
                        // the user name.
                        case ReasonCodes.Request:
                            List<byte> xConnectRequest = new List<byte>();
                            xConnectRequest.Add((byte)Codes.ConnectRequest);
                            xConnectRequest.AddRange(ASCIIEncoding.ASCII.GetBytes(xUserName.ToCharArray()));
                            SendData(xConnectRequest.ToArray());
                            break;
                        default:
                            // Banned, NameUsed or Unknown end the connection with the enum name as
                            // the reason, such as "NameUsed"; a byte outside the enum gives its
                            // number as text.
                            Disconnect(((ReasonCodes)Data[1]).ToString());
                            break;
                    }
                    break;
                // A ping is answered with a single Ping byte.
                case Codes.Ping:
                    byte[] Pong = new byte[1];
                    Pong[0] = (byte)Codes.Ping;
                    SendData(Pong);
                    break;
                case Codes.Action:
                    if (Data.Length < 2)
                        return;
                    switch ((Action)Data[1])
                    {
                        case Action.PopupMessage:
                            if (Data.Length == 2)
                                break;
                            // The message box blocks the reader thread, so no further packets are
                            // parsed until it is closed.
                            MessageBox.Show(ASCIIEncoding.ASCII.GetString(Data, 2, Data.Length - 2));
                            break;
                        // A kick may carry reason text after the two header bytes; without it the
                        // reason is "Unknown". Other action bytes, UserAdded included, are
                        // ignored.
                        case Action.Disconnect:
                            if (Data.Length == 2)
                                Disconnect("Unknown");
                            else
                                Disconnect(ASCIIEncoding.ASCII.GetString(Data, 2, Data.Length - 2));
                            break;
                    }
                    break;
                case Codes.Message:
                    if (Data.Length == 1)
                        return;
                    if (WhenMessaged != null)
                        WhenMessaged(ASCIIEncoding.ASCII.GetString(Data, 1, Data.Length - 1).Split('\x0'));
                    break;
                case Codes.Description:
                    if (Data.Length == 1)
                        return;
                    string[] Description = ASCIIEncoding.ASCII.GetString(Data, 1, Data.Length - 1).Split('\x0');
                    if (WhenDescripted != null)
                        WhenDescripted(Description);
                    break;
                // Any code not listed, including Unknown and Note, goes unparsed to
                // WhenUnknownReached.
                default:
                    if (WhenUnknownReached != null)
                        WhenUnknownReached(Data);
                    break;
            }
        }
        #endregion
        /// <summary>
        /// ReadToNull returns an empty array at once when nothing is waiting, so this loop polls
        /// continuously until connected becomes false.
        /// </summary>
        private void ReadStream()
        {
            while (connected)
            {
                byte[] Data = xStream.ReadToNull();
                if (Data.Length != 0)
                    ParseInput(Data);
            }
            Thread.CurrentThread.Abort();
        }
    }
}
