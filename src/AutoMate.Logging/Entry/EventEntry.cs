/*
 * Holds one log event's time, machine, message and severity, and renders it as text. The protected
 * constructor fills in UTC time, machine name and Info severity. Every public constructor chains
 * through it, so each entry is stamped when created. ToString gives a short comma-separated line,
 * and ToCSVString gives an escaped CSV record that subclasses override.
 */
using System;
using System.Text;
using AutoMate.Utilities.v11;

namespace AutoMate.Logging.Entry
{
    public class EventEntry
    {
        public DateTime EntryDateTime { get; set; }

        public string ComputerName { get; set; }

        public string Message { get; set; }

        public EntrySeverity Severity { get; set; }

        protected EventEntry()
        {
            Severity = EntrySeverity.Info;
            EntryDateTime = DateTime.UtcNow;
            ComputerName = Environment.MachineName;
        }

        public EventEntry(string Message) : this()
        {
            this.Message = Message;
        }

        public EventEntry(string Message, EntrySeverity Severity)
            : this(Message)
        {
            this.Severity = Severity;
        }

        public override string ToString()
        {
            return String.Format("{0},{1},{2}", EntryDateTime.ToString("s"), Severity.ToString().ToUpper(), Message);
        }

        public virtual string ToCSVString()
        {
            // Timestamps keep milliseconds, and K adds the offset; for the UTC time set in the
            // constructor, K writes Z.
            var CSVString = new StringBuilder(StringUtilities.EscapeStringForCSV(this.EntryDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK")));
            StringUtilities.EscapeAndAddValue(CSVString, ComputerName);
            StringUtilities.EscapeAndAddValue(CSVString, Message);
            return CSVString.ToString();
        }
    }
}
