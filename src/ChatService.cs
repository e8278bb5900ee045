using System;
using System.Linq;

namespace ChatService
{
    /// <summary>
    /// All Possible Codes sent from Client and Server
    /// </summary>
    public enum Codes : byte
    {
        /// <summary>
        /// Unknown type
        /// </summary>
        Unknown = 0x00,
        /// <summary>
        /// To validate connection
        /// </summary>
        Ping = 0x01,
        /// <summary>
        /// Connection code
        /// </summary>
        ConnectRequest = 0x02,
        /// <summary>
        /// Action Code
        /// </summary>
        Action = 0x03,
        /// <summary>
        /// Send standard chat message
        /// </summary>
        Message = 0x04,
        /// <summary>
        /// Used to get and set libe description
        /// </summary>
        Description = 0x05,
        /// <summary>
        /// Note data for later process
        /// </summary>
        Note = 0x06,
    }
    /// <summary>
    /// All Possible Action Codes sent from Client and Server
    /// </summary>
    public enum Action : byte
    {
        /// <summary>
        /// Client Request or Server Kick
        /// </summary>
        Disconnect = 0x00,
        /// <summary>
        /// Server Acknowledge that user is valid
        /// </summary>
        UserAdded = 0x01,
        /// <summary>
        /// Message the User shows up in Mesage Box
        /// </summary>
        PopupMessage = 0x02,
    }
    /// <summary>
    /// Reasons for Connection and Disconneciton
    /// </summary>
    public enum ReasonCodes : byte
    {
        /// <summary>
        /// Unknown Result
        /// </summary>
        Unknown = 0x00,
        /// <summary>
        /// Connection Request
        /// </summary>
        Request = 0x01,
        /// <summary>
        /// Request Success
        /// </summary>
        Success = 0x02,
        /// <summary>
        /// Reason: Server Banned
        /// </summary>
        Banned = 0x03,
        /// <summary>
        /// Reason: Name in use
        /// </summary>
        NameUsed = 0x04,
    }
    /// <summary>
    /// This class holds descriptive text only. None of the protocol classes here read these
    /// strings, and the enums above fix the first and second byte of every frame.
    /// </summary>
    public static class ChatAbout
    {
        /// <summary>
        /// These are mutable static fields rather than constants, so any caller can overwrite them
        /// at run time.
        /// </summary>
        public static string Protected = "This library is protected under GPL License 3.0 (http://www.gnu.org)";
        public static string Author = "http://www.author.example/ Alias ChatMaker";
    }

}
