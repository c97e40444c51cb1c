/*
 * A system log entry with its own event type, task and instance ids, and message number, written
 * as CSV in a layout different from the base. EventType is separate from the inherited Severity
 * and defaults to Info. The ids default to empty strings and MessageID to 0.
 */
using System;
using AutoMate.Utilities.v11;
using System.Text;

namespace AutoMate.Logging.Entry
{
    public class SystemEventEntry : EventEntry
    {
        /// <summary>
        /// Error, Warning and Info take 0, 1 and 2; VerboseInfo is fixed at 3 and Debug at 10.
        /// </summary>
        public enum SystemLogEventType
        {
            Error,
            Warning,
            Info,
            VerboseInfo = 3,
            Debug = 10,
        }

        public SystemLogEventType EventType { get; set; }

        public string TaskId { get; set; }
        public string InstanceId { get; set; }
        public int MessageID { get; set; }

        public SystemEventEntry()
            : base()
        {
            this.EventType = SystemLogEventType.Info;
            this.TaskId = string.Empty;
            this.InstanceId = string.Empty;
            this.MessageID = 0;
        }

        public override string ToCSVString()
        {
            // This timestamp is not escaped, uses dashes between the time parts and has no
            // milliseconds. The milliseconds are appended as a separate column near the end.
            var CSVString = new StringBuilder(this.EntryDateTime.ToString("yyyy-MM-dd HH-mm-ss"));
            StringUtilities.EscapeAndAddValue(CSVString, ComputerName);
            StringUtilities.EscapeAndAddValue(CSVString, EventType.ToString().ToUpper());
            // Removing CRLF pairs keeps a multi-line message on one record line.
            StringUtilities.EscapeAndAddValue(CSVString, Message.Replace("\r\n", ""));
            StringUtilities.EscapeAndAddValue(CSVString, TaskId);
            StringUtilities.EscapeAndAddValue(CSVString, InstanceId);
            CSVString.Append("," + this.EntryDateTime.Millisecond.ToString());
            CSVString.Append("," + MessageID.ToString());
            return CSVString.ToString();
        }
    }
}
