using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;

namespace ChatService
{
    /// <summary>
    /// Class to Easily read and Write Length Prefixed Data
    /// </summary>
    internal class ChatIO
    {
        private NetworkStream xStream;
        public ChatIO(Stream Instance)
        {
            // The cast requires a NetworkStream. Passing any other Stream throws
            // InvalidCastException here.
            xStream = (NetworkStream)Instance;
        }
        #region Public Methods
        /// <summary>
        /// Writes Its length and all the Input bytes
        /// </summary>
        /// <param name="buffer">Raw Data For Writing</param>
        public void WriteBytes(byte[] buffer)
        {
            // After Close both flags read false, so every method here does nothing.
            if (!Valid)
                return;
            List<byte> xNewBuffer = buffer.ToList();
            // A four-byte little-endian length goes ahead of the payload. For example, 300 bytes
            // gives 2C 01 00 00.
            xNewBuffer.InsertRange(0, new byte[] { (byte)(buffer.Length & 0xFF), (byte)((buffer.Length >> 8) & 0xFF), (byte)((buffer.Length >> 16) & 0xFF), (byte)((buffer.Length >> 24) & 0xFF) });
            xStream.Write(xNewBuffer.ToArray(), 0, xNewBuffer.Count);
        }
        /// <summary>
        /// Writes All to the buffer
        /// </summary>
        public void Flush()
        {
            if (!Valid)
                return;
            xStream.Flush();
        }
        /// <summary>
        /// Once data is available, reads the 4 byte length, then as many bytes as that length, waiting for any that are still on the way
        /// </summary>
        /// <returns>Raw Message sent</returns>
        public byte[] ReadToNull()
        {
            // Returns an empty array at once when nothing is waiting. A zero-length frame and an
            // idle stream therefore look the same to callers.
            if (!Valid || !xStream.DataAvailable)
                return new byte[0];
            List<byte> buffer = new List<byte>();
            int NumOfBytes = 0, xByte = 0;
            // ReadByte blocks until each byte arrives. If the stream ends early, both loops stop
            // and a shorter array comes back.
            for (int i = 0; i < 4 && (xByte = xStream.ReadByte()) != -1; i++)
                NumOfBytes += xByte << (8 * i);
            for (int i = 0; i < NumOfBytes && (xByte = xStream.ReadByte()) != -1; i++)
                buffer.Add((byte)xByte);
            return buffer.ToArray();
        }
        /// <summary>
        /// Closes The Data Channel
        /// </summary>
        public void Close()
        {
            if (!Valid)
                return;
            xStream.Close();
        }
        /// <summary>
        /// Quick Property test to see if working
        /// </summary>
        public bool Valid { get { return xStream.CanRead & xStream.CanWrite; } }
        #endregion
    }
}
