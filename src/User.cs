/*
 * Represents one accepted connection on the server side: Server.Listen creates it with an empty
 * name and sets xStream, then StartListen starts a reader thread and sends the Request that opens
 * the handshake. Each packet is dispatched on its first byte to the parent Server: ConnectRequest
 * goes to UserRequest for the name and ban checks, Message and Description are rebroadcast under
 * this user's name, and Disconnect goes to UserKill. The read loop runs on the server-wide
 * connected flag rather than a per-user one.
 */
using System;
using System.Text;
using System.Net;
using System.Threading;
using System.Net.Sockets;

namespace ChatService
{
    public class User
    {
        private Server xParent;
        internal string xUserName;
        internal IPAddress xAddress;
        internal ChatIO xStream;
        internal Thread Listener;
        #region Public Variable Information
        public string UserName { get { return xUserName; } }
        public IPAddress Address { get { return xAddress; } }
        #endregion
        /// <summary>
        /// The name stays empty until Server accepts a ConnectRequest; xStream must be set before
        /// StartListen.
        /// </summary>
        internal User(string Name, IPAddress IP, Server Parent)
        {
            xUserName = Name;
            xAddress = IP;
            xParent = Parent;
        }

        #region Internal Methods
        internal void StartListen()
        {
            (Listener = new Thread(Listen)).Start();
            // Sends ConnectRequest with Request, to which the client replies with its name.
            xStream.WriteBytes(new byte[] { (byte)Codes.ConnectRequest, (byte)ReasonCodes.Request });
            xStream.Flush();
        }
        private void ParseData(byte[] Data)
        {
            switch ((Codes)Data[0])
            {
                case Codes.ConnectRequest:
                     // The rest of the packet is the requested name; a one-byte packet requests
                     // "".
                     xParent.UserRequest(this, ASCIIEncoding.ASCII.GetString(Data, 1, Data.Length - 1));
                    break;
                case Codes.Ping:
                    break;
                case Codes.Action:
                    if (Data.Length < 2)
                        return;
                    Action xAction = (Action)Data[1];
                    switch (xAction)
                    {
                        case Action.Disconnect:
                            xParent.UserKill(this);
                            break;
                    }
                    break;
                case Codes.Message:
                    if (Data.Length == 1)
                        return;
                    // The server rebroadcasts this to every user as this user's name, NUL, text.
                    xParent.SendMessage(ASCIIEncoding.ASCII.GetString(Data, 1, Data.Length - 1), this);
                    break;
                case Codes.Description :
                    if (Data.Length == 1)
                        return;
                    xParent.SendDescription(ASCIIEncoding.ASCII.GetString(Data, 1, Data.Length - 1), this);
                    break;
                default :
                    xParent.Unknown(Data);
                    break;
            }
        }
        private void Listen()
        {
            // Stops only when the whole server stops, after which this user is removed.
            while (xParent.connected)
            {
                byte[] Data = xStream.ReadToNull();
                if (Data.Length != 0)
                    ParseData(Data);
            }
            xParent.UserKill(this);
            Thread.CurrentThread.Abort();
        }
        internal void RequestUser()
        {

        }
        #endregion
    }
}
