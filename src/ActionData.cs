/*
 * Splits a received buffer into an Action taken from its first byte and a payload holding the
 * remaining bytes.
 */
using System;

namespace ChatService
{
    public class ActionData
    {
        Action type;
        public Action Type { get { return type; } }

        byte[] vardata;
        public byte[] VarData { get { return vardata; } }

        internal ActionData(byte[] Data)
        {
            // Null or empty input leaves Type at its default and VarData null.
            if (Data == null || Data.Length == 0)
                return;

            type = (Action)Data[0];
            vardata = new byte[Data.Length - 1];
            Array.Copy(Data, 1, vardata, 0, Data.Length - 1);
            Data = null;
        }
    }
}
