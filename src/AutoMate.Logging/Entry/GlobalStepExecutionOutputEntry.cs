/*
 * Describes one step's output, identified by task id, instance id, task name, file, function and
 * step number. Its CSV form drops the base's machine-name column. It writes these fields in a
 * fixed order after the escaped timestamp, followed by the message.
 */
using System;
using System.Text;
using AutoMate.Utilities.v11;


namespace AutoMate.Logging.Entry
{
    public class GlobalStepExecutionOutputEntry : EventEntry
    {
        public string TaskName { get; set; }
        public string TaskFile { get; set; }

        public string FunctionName { get; set; }
        public int StepNumber { get; set; }
        public string TaskId { get; set; }
        public string InstanceId { get; set; }

        public GlobalStepExecutionOutputEntry()
            : base()
        {

        }

        public override string ToCSVString()
        {
            var CSVString = new StringBuilder(StringUtilities.EscapeStringForCSV(this.EntryDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK")));
            StringUtilities.EscapeAndAddValue(CSVString, TaskId);
            StringUtilities.EscapeAndAddValue(CSVString, InstanceId);
            StringUtilities.EscapeAndAddValue(CSVString, TaskName);
            StringUtilities.EscapeAndAddValue(CSVString, TaskFile);
            StringUtilities.EscapeAndAddValue(CSVString, FunctionName);
            StringUtilities.EscapeAndAddValue(CSVString, StepNumber.ToString());
            StringUtilities.EscapeAndAddValue(CSVString, Message);
            // Only this record ends with a newline. The base record and SystemEventEntry's record
            // do not, so writers must not add a second one here.
            return CSVString.Append(Environment.NewLine).ToString();
        }
    }
}
