using System;
using System.IO;

namespace Mimerex.Monitoring.Protocol
{
    /// <summary>
    /// The wire layout is a type tag followed by the fields in the order SaveFields writes them.
    /// The stream constructor reads them back in that order, so both lists must change together.
    /// </summary>
    [Serializable]
    public class ActiveWindow : MonProtocolObject
    {
        public string User;
        public string Title;
        public DateTime StartTime;
        public DateTime EndTime;
        public DateTime ProcessStartTime;
        public int ProcessId;
        public float InactivityTime;
        public float AverageCPUUsage;
        public float AverageMemoryUsage;
        public float CPUOverloadTime;
        public float MemOverloadTime;

        public ActiveWindow() { }

        /// <summary>
        /// Does not read the type tag, so the stream must already be positioned past it.
        /// </summary>
        public ActiveWindow(Stream stream)
        {
            User = LoadString(stream);
            Title = LoadString(stream);
            StartTime = LoadDateTime(stream);
            EndTime = LoadDateTime(stream);
            ProcessStartTime = LoadDateTime(stream);
            ProcessId = LoadInt32(stream);
            InactivityTime = LoadFloat(stream);
            AverageCPUUsage = LoadFloat(stream);
            AverageMemoryUsage = LoadFloat(stream);
            CPUOverloadTime = LoadFloat(stream);
            MemOverloadTime = LoadFloat(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveFields(stream);
        }

        /// <summary>
        /// Subclasses call this first and then append their own fields, so adding a field here
        /// shifts every derived layout.
        /// </summary>
        protected virtual void SaveFields(Stream stream)
        {
            SaveString(stream, User);
            SaveString(stream, Title);
            SaveDateTime(stream, StartTime);
            SaveDateTime(stream, EndTime);
            SaveDateTime(stream, ProcessStartTime);
            SaveInt32(stream, ProcessId);
            SaveFloat(stream, InactivityTime);
            SaveFloat(stream, AverageCPUUsage);
            SaveFloat(stream, AverageMemoryUsage);
            SaveFloat(stream, CPUOverloadTime);
            SaveFloat(stream, MemOverloadTime);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.ActiveWindow;
        }
    }

    /// <summary>
    /// The layout is the ActiveWindow fields followed by Url, which is why the constructor reads
    /// the base fields before Url.
    /// </summary>
    [Serializable]
    public class ActiveWindowWithURL : ActiveWindow
    {
        public string Url;

        public ActiveWindowWithURL() { }

        public ActiveWindowWithURL(Stream stream) : base(stream)
        {
            Url = LoadString(stream);
        }

        protected override void SaveFields(Stream stream)
        {
            base.SaveFields(stream);
            SaveString(stream, Url);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.ActiveWindowWithURL;
        }
    }

    /// <summary>
    /// Appends TimeZoneOffset after Url, making it the last field in the chain.
    /// </summary>
    [Serializable]
    public class ActiveWindowWithTZone : ActiveWindowWithURL
    {
        public float TimeZoneOffset;

        public ActiveWindowWithTZone() { }

        public ActiveWindowWithTZone(Stream stream) : base(stream)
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
            return ProtocolObjectType.ActiveWindowWithTZone;
        }
    }
}
