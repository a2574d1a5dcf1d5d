using System;
using System.IO;

namespace Mimerex.Monitoring.Protocol
{
    /// <summary>
    /// Layout after the type byte: Name, then SessionStart and SessionStop as 8-byte ticks.
    /// </summary>
    [Serializable]
    public class UserLogin : MonProtocolObject
    {
        public string Name;
        public DateTime SessionStart;
        public DateTime SessionStop;

        public UserLogin() { }

        public UserLogin(Stream stream)
        {
            Name = LoadString(stream);
            SessionStart = LoadDateTime(stream);
            SessionStop = LoadDateTime(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveFields(stream);
        }

        protected virtual void SaveFields(Stream stream)
        {
            SaveString(stream, Name);
            SaveDateTime(stream, SessionStart);
            SaveDateTime(stream, SessionStop);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.UserLogin;
        }
    }

    [Serializable]
    public class UserLoginWithTZone : UserLogin
    {
        public float TimeZoneOffset;

        public UserLoginWithTZone() { }

        /// <summary>
        /// Reads the base fields first and then the 4-byte offset, the order in which SaveFields
        /// writes them.
        /// </summary>
        public UserLoginWithTZone(Stream stream) : base(stream)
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
            return ProtocolObjectType.UserLoginWithTZone;
        }
    }

    /// <summary>
    /// Carries no fields. Only the type byte is written, and the stream constructor reads nothing.
    /// </summary>
    [Serializable]
    public class UserLogout : MonProtocolObject
    {
        public UserLogout() { }
        public UserLogout(Stream stream) { }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.UserLogout;
        }
    }
}
