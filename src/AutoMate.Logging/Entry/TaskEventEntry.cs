/*
 * Holds the task and step details of one task log event and renders them as a single CSV row. The
 * row starts with the inherited entry time in ISO 8601 form with milliseconds and offset. It
 * continues with computer name, task name, upper-cased event type, step number, message, task id
 * and instance id, each escaped through StringUtilities. FunctionName and StepInstanceId are never
 * written to the row.
 */
using System;
using System.Text;
using AutoMate.Utilities.v11;
namespace AutoMate.Logging.Entry
{

	//this takes predefined task-related info for use in formatting task logs

	public class TaskEventEntry : EventEntry
	{
		public string TaskName { get; set; }
		public string FunctionName { get; set; }
		public int StepNumber { get; set; }
		public string TaskId { get; set; }
		public string InstanceId { get; set; }
		public TaskLogEventType EventType { get; set; }

		public string StepInstanceId { get; set; }


		public TaskEventEntry()
		{
			// New entries default to StepInfo rather than Unknown, so an entry whose type is never
			// set is written as STEPINFO.
			EventType = TaskLogEventType.StepInfo;
		}

        public override string ToCSVString()
        {
			StringBuilder outString = new StringBuilder(StringUtilities.EscapeStringForCSV(EntryDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK")));
			StringUtilities.EscapeAndAddValue(outString, ComputerName);
			StringUtilities.EscapeAndAddValue(outString, TaskName);
			StringUtilities.EscapeAndAddValue(outString, EventType.ToString().ToUpper());
			StringUtilities.EscapeAndAddValue(outString, StepNumber.ToString());
			// Removing CRLF pairs keeps a multi-line message on one CSV row; lone LF characters
			// are left in place.
			StringUtilities.EscapeAndAddValue(outString, Message.Replace("\r\n", ""));
			StringUtilities.EscapeAndAddValue(outString, TaskId);
			StringUtilities.EscapeAndAddValue(outString, InstanceId);
			return outString.ToString();
		}

		public enum TaskLogEventType
		{
			Unknown = 0,
			TaskStart = 1,
			TaskSuccess = 2,
			TaskFailure = 3,
			TaskStopped = 4,
			TaskAborted = 5,
			TaskCritical = 6,
			TaskEndedUnknown = 7,

			StepStart = 8,
			StepEndSuccess = 9,
			StepEndFail = 10,
			StepEndStop = 11,
			StepEndAbort = 12,
			StepDetail = 13,
			StepInfo = 14,

			Info = 15,
			Warning = 16,
			Error = 17,

			StepInfoExtended = 18
		}
	}
}
