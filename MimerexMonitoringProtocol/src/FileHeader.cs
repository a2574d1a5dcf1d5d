using System;
using System.IO;

namespace Mimerex.Monitoring.Protocol
{
    /// <summary>
    /// Wire layout after the type byte: AgentVersion as a length-prefixed UTF-8 string, then
    /// DataVersion as 4 bytes. FileHeaderEx and FileHeader10 write the same fields, and only the
    /// type byte tells them apart.
    /// </summary>
    [Serializable]
    public class FileHeader : MonProtocolObject
    {
        public string AgentVersion;
        public int DataVersion;

        public FileHeader(string agentVersion, int dataVersion)
        {
            AgentVersion = agentVersion;
            DataVersion = dataVersion;
        }

        /// <summary>
        /// Starts at AgentVersion, so the caller must already have read the type byte that Save
        /// writes.
        /// </summary>
        public FileHeader(Stream stream)
        {
            AgentVersion = LoadString(stream);
            DataVersion = LoadInt32(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveString(stream, AgentVersion);
            SaveInt32(stream, DataVersion);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.FileHeader;
        }
    }

    [Serializable]
    public class FileHeaderEx : MonProtocolObject
    {
        public string AgentVersion;
        public int DataVersion;

        public FileHeaderEx()
        {
        }

        public FileHeaderEx(Stream stream)
        {
            AgentVersion = LoadString(stream);
            DataVersion = LoadInt32(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveString(stream, AgentVersion);
            SaveInt32(stream, DataVersion);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.FileHeaderEx;
        }
    }

    /// <summary>
    /// Uses the FileHeaderEx layout and reader. Only the code returned here differs, so Save writes
    /// a different type byte.
    /// </summary>
    [Serializable]
    public class FileHeader10 : FileHeaderEx
    {
        public FileHeader10()
        {
        }

        public FileHeader10(Stream stream) : base(stream)
        {
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.FileHeader10;
        }
    }
}
