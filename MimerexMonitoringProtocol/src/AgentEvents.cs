using System;
using System.IO;

namespace Mimerex.Monitoring.Protocol
{
    /// <summary>
    /// Has no fields. On the wire it is only its type tag, so the stream constructor reads nothing.
    /// </summary>
    [Serializable]
    public class AgentStarted : MonProtocolObject
    {
        public AgentStarted() { }
        public AgentStarted(Stream stream) { }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.AgentStarted;
        }
    }

    /// <summary>
    /// Uses the same tag-only layout as AgentStarted, with nothing to read after the tag.
    /// </summary>
    [Serializable]
    public class AgentTerminated : MonProtocolObject
    {
        public AgentTerminated() { }
        public AgentTerminated(Stream stream) { }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.AgentTerminated;
        }
    }

    /// <summary>
    /// A tag-only object with no payload. Save writes just the type.
    /// </summary>
    [Serializable]
    public class Dummy : MonProtocolObject
    {
        public Dummy() { }
        public Dummy(Stream stream) { }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.Dummy;
        }
    }
}
