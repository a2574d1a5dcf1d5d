using System;
using System.Diagnostics;

namespace Mimerex.Global
{
    /// <summary>
    /// Event log with a trace level; the static Log* methods write to General when it is set and
    /// its Level allows the entry.
    /// </summary>
    public class Log : EventLog
    {
        public enum EventId
        {
            General,
            RepairFile,
            FileRepaired,
            DetailedData,
            DataReading,
            DataUpdating,
            DataUpdated,
            Timing,
            StatisticsComputing,
            StatisticsComputed,
            DataProcessed
        }

        public static Log General;

        public TraceLevel Level;

        public Log(string logName, string machineName, string source)
            : base(logName, machineName, source)
        {
        }

        public static void LogError(string message, EventId id = EventId.General)
        {
            Write(TraceLevel.Error, message, EventLogEntryType.Error, id);
        }

        public static void LogWarning(string message, EventId id = EventId.General)
        {
            Write(TraceLevel.Warning, message, EventLogEntryType.Warning, id);
        }

        public static void LogInfo(string message, EventId id = EventId.General)
        {
            Write(TraceLevel.Info, message, EventLogEntryType.Information, id);
        }

        public static void LogVerbose(string message, EventId id = EventId.General)
        {
            Write(TraceLevel.Verbose, message, EventLogEntryType.Information, id);
        }

        /// <summary>
        /// A failing write (e.g. no event source) is ignored, so logging never stops the program.
        /// </summary>
        private static void Write(TraceLevel level, string message, EventLogEntryType type, EventId id)
        {
            Log log = General;
            if (log == null || log.Level < level)
                return;
            try
            {
                log.WriteEntry(message, type, (int)id);
            }
            catch (Exception)
            {
            }
        }
    }
}
