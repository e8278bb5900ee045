/*
 * Splits a received buffer into a Codes value from its first byte and a payload of the rest.
 */
using System;

namespace ChatService
{
    public class CodeData
    {
        Codes type;
        public Codes Type { get { return type; } }

        byte[] vardata;
        public byte[] VarData { get { return vardata; } }

        internal CodeData(byte[] Data)
        {
            if (Data == null || Data.Length == 0)
                return;

            type = (Codes)Data[0];
            // A one-byte buffer yields an empty payload.
            vardata = new byte[Data.Length - 1];
            Array.Copy(Data, 1, vardata, 0, Data.Length - 1);
            Data = null;
        }
    }
}
