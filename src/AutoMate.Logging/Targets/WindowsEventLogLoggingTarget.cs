/*
 * Writes each entry's message to the Windows event log under a fixed source name, mapping severity
 * to the log's entry type. The source name is required when the target is constructed. Write
 * writes each entry straight away with caching off, and passes only the message, not the entry's
 * time or machine.
 */
using System;
using AutoMate.Logging.Entry;
using System.Diagnostics;

namespace AutoMate.Logging.Targets
{
    public class WindowsEventLogLoggingTarget : LoggingTarget
    {
        public string SourceName { get; private set; }

        public WindowsEventLogLoggingTarget(string SourceName)
        {
            LogType = LogTargetType.Event_Log;
            CacheMetric = CacheMetricType.None;
            // A null or empty name is rejected in the constructor rather than failing on the first
            // write.
            if (string.IsNullOrEmpty(SourceName))
                throw new InvalidOperationException("The SourceName must be specified");
            this.SourceName = SourceName;
        }

        public override void Write(EventEntry theEntry)
        {
            var EventLogMessageType = EventLogEntryType.Information;
            // Warning and Error map directly; Info, Debug and any other severity are written as
            // Information.
            switch (theEntry.Severity)
            {
                case EntrySeverity.Warning:
                    {
                        EventLogMessageType = EventLogEntryType.Warning;
                        break;
                    }
                case EntrySeverity.Error:
                    {
                        EventLogMessageType = EventLogEntryType.Error;
                        break;
                    }
                case EntrySeverity.Info:
                case EntrySeverity.Debug:
                default:
                    {
                        EventLogMessageType = EventLogEntryType.Information;
                        break;
                    }
            }
            // The static WriteEntry registers the source in the Application log if it does not
            // exist yet, and doing so needs administrative rights.
            EventLog.WriteEntry(SourceName, theEntry.Message, EventLogMessageType);
        }
    }
}
