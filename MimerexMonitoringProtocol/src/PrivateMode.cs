using System;
using System.IO;

namespace Mimerex.Monitoring.Protocol
{
    /// <summary>
    /// Layout after the type byte: User, then Start and End as 8-byte ticks.
    /// </summary>
    [Serializable]
    public class PrivateMode : MonProtocolObject
    {
        public string User;
        public DateTime Start;
        public DateTime End;

        public PrivateMode() { }

        public PrivateMode(Stream stream)
        {
            User = LoadString(stream);
            Start = LoadDateTime(stream);
            End = LoadDateTime(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveFields(stream);
        }

        protected virtual void SaveFields(Stream stream)
        {
            SaveString(stream, User);
            SaveDateTime(stream, Start);
            SaveDateTime(stream, End);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.PrivateMode;
        }
    }

    [Serializable]
    public class PrivateModeWithTZone : PrivateMode
    {
        public float TimeZoneOffset;

        public PrivateModeWithTZone() { }

        /// <summary>
        /// Reads the base fields first and then the 4-byte offset, matching SaveFields, which
        /// appends the offset after the base fields.
        /// </summary>
        public PrivateModeWithTZone(Stream stream) : base(stream)
        {
            TimeZoneOffset = LoadFloat(stream);
        }

        protected override void SaveFields(Stream stream)
        {
            base.SaveFields(stream);
            SaveFloat(stream, TimeZoneOffset);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.PrivateModeWithTZone;
        }
    }
}
