using System;
using System.IO;
using Mimerex.Monitoring.Protocol.Detection;

namespace Mimerex.Monitoring.Protocol
{
    /// <summary>
    /// Layout after the type byte: eight length-prefixed strings, StartTime as 8-byte ticks, then
    /// ProcessId as 4 bytes. Reader and Save must keep this order.
    /// </summary>
    [Serializable]
    public class ProcessStarted : MonProtocolObject
    {
        public string User;
        public string PathName;
        public string ProcessName;
        public string ProductName;
        public string ProductVersion;
        public string FileVersion;
        public string CompanyName;
        public string OriginalFileName;
        public DateTime StartTime;
        public int ProcessId;

        public ProcessStarted() { }

        public ProcessStarted(Stream stream)
        {
            User = LoadString(stream);
            PathName = LoadString(stream);
            ProcessName = LoadString(stream);
            ProductName = LoadString(stream);
            ProductVersion = LoadString(stream);
            FileVersion = LoadString(stream);
            CompanyName = LoadString(stream);
            OriginalFileName = LoadString(stream);
            StartTime = LoadDateTime(stream);
            ProcessId = LoadInt32(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveString(stream, User);
            SaveString(stream, PathName);
            SaveString(stream, ProcessName);
            SaveString(stream, ProductName);
            SaveString(stream, ProductVersion);
            SaveString(stream, FileVersion);
            SaveString(stream, CompanyName);
            SaveString(stream, OriginalFileName);
            SaveDateTime(stream, StartTime);
            SaveInt32(stream, ProcessId);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.ProcessStarted;
        }
    }

    /// <summary>
    /// Carries the same process fields, with the version details nested as a FileVersionInfo
    /// written last.
    /// </summary>
    [Serializable]
    public class ProcessStartedAllInfo : MonProtocolObject
    {
        public string User;
        public string PathName;
        public string ProcessName;
        public DateTime StartTime;
        public int ProcessId;
        public FileVersionInfo VersionInfo = new FileVersionInfo();

        public ProcessStartedAllInfo() { }

        public ProcessStartedAllInfo(Stream stream)
        {
            User = LoadString(stream);
            PathName = LoadString(stream);
            ProcessName = LoadString(stream);
            StartTime = LoadDateTime(stream);
            ProcessId = LoadInt32(stream);
            // A FileVersionInfo is always read from the stream, so Save must always write one.
            VersionInfo = new FileVersionInfo(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveString(stream, User);
            SaveString(stream, PathName);
            SaveString(stream, ProcessName);
            SaveDateTime(stream, StartTime);
            // A null VersionInfo is saved as a default FileVersionInfo, which keeps the stream
            // aligned with the reader.
            SaveInt32(stream, ProcessId);
            (VersionInfo ?? new FileVersionInfo()).Save(stream);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.ProcessStartedAllInfo;
        }
    }

    /// <summary>
    /// Layout after the type byte: ProcessId and ExitCode as 4 bytes each, then two 8-byte tick
    /// values, 24 bytes in all.
    /// </summary>
    [Serializable]
    public class ProcessTerminated : MonProtocolObject
    {
        public int ProcessId;
        public int ExitCode;
        public DateTime StartTime;
        public DateTime ExitTime;

        public ProcessTerminated() { }

        public ProcessTerminated(Stream stream)
        {
            ProcessId = LoadInt32(stream);
            ExitCode = LoadInt32(stream);
            StartTime = LoadDateTime(stream);
            ExitTime = LoadDateTime(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveInt32(stream, ProcessId);
            SaveInt32(stream, ExitCode);
            SaveDateTime(stream, StartTime);
            SaveDateTime(stream, ExitTime);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.ProcessTerminated;
        }
    }
}
