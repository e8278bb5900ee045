/*
 * Decodes an ASCII buffer into a message with an optional sender name placed before a null
 * separator.
 */
using System;
using System.Text;

namespace ChatService
{
    public class MessageData
    {
        string message;
        public string Message { get { return message; } }

        string user;
        public string User { get { return user; } }

        internal MessageData(byte[] Data)
        {
            string receivedmessage = Encoding.ASCII.GetString(Data);
            string[] messages = receivedmessage.Split(new char[] { '\0' });
            // Without a separator the whole text is the message and User stays null.
            if(messages.Length == 1)
                message = messages[0];
            else
            {
                // A sender field of a single space leaves User null.
                if(messages[0] != " ")
                    user = messages[0];

                message = messages[1];
            }
            Data = null;
        }
    }
}
