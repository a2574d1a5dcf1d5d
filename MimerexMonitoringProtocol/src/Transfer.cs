using System;
using System.IO;

namespace Mimerex.Monitoring.Protocol
{
    /// <summary>
    /// Layout after the type byte: only Mode, as one byte.
    /// </summary>
    [Serializable]
    public class SendData : MonProtocolObject
    {
        public enum DataMode : byte
        {
            NotCompressed,
            Compressed
        }

        public DataMode Mode;

        public SendData(DataMode mode)
        {
            Mode = mode;
        }

        public SendData(Stream stream)
        {
            // The cast is unchecked, so bytes above 1 load as undefined DataMode values.
            Mode = (DataMode)LoadByte(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveByte(stream, (byte)Mode);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.SendData;
        }
    }

    /// <summary>
    /// Layout after the type byte: Mode as one byte, then Length as 8 bytes, 9 bytes in all.
    /// </summary>
    [Serializable]
    public class Data : MonProtocolObject
    {
        public SendData.DataMode Mode;
        public long Length;

        public Data(SendData.DataMode mode, long length)
        {
            Mode = mode;
            Length = length;
        }

        public Data(Stream stream)
        {
            Mode = (SendData.DataMode)LoadByte(stream);
            Length = LoadInt64(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveByte(stream, (byte)Mode);
            SaveInt64(stream, Length);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.Data;
        }
    }

    /// <summary>
    /// Carries no fields. Only the type byte is written, so the stream constructor reads nothing.
    /// </summary>
    [Serializable]
    public class DataCommit : MonProtocolObject
    {
        public DataCommit() { }
        public DataCommit(Stream stream) { }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.DataCommit;
        }
    }

    /// <summary>
    /// As with DataCommit, only the type byte is written and nothing is read back.
    /// </summary>
    [Serializable]
    public class CloseConnection : MonProtocolObject
    {
        public CloseConnection() { }
        public CloseConnection(Stream stream) { }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.CloseConnection;
        }
    }
}
