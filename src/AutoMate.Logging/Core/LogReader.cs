/*
 * Reads comma-separated log files and turns their rows into event objects for task, audit and
 * system logs, plus a history of task runs. FetchLogs and FetchTaskHistory check that the file
 * exists, open it for shared reading, and stream rows from the FromReader tokenizer, which yields
 * one list of fields per line. Each row is filtered by an inclusive date range and, for some log
 * kinds, a task ID, then mapped by column position onto a construct. Timestamps and integers go
 * through lenient parsers that return DateTime.MinValue or zero instead of throwing. Event lists
 * are capped at the request's record limit by keeping the newest entries.
 */
namespace AutoMate.Logging.Core
{
    using Messages.WCF.AMTS;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using AutoMate.Constructs.v10;
    using System.Linq;
    using System.Text;
    using System.Collections;

    /// <summary>
    /// Exposes the class and its public methods to COM clients through a dual class interface under
    /// a fixed GUID.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("A9207A75-B4BB-4F18-B9D7-DE70FDB226E8")]
    public class LogReader : ILogReader
    {
        /// <summary>
        /// A fixed culture for TryParseExact, so timestamp parsing does not depend on the host's
        /// regional settings.
        /// </summary>
        private readonly static System.Globalization.CultureInfo enUS = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Reads a task log whose columns by position are 0 timestamp, 1 machine, 2 task name, 3
        /// code text, 4 step number, 5 description, 6 task ID, 7 running task ID, 8 milliseconds
        /// and 9 result code.
        /// </summary>
        private ArrayList FetchTaskLogs(GetEventsRequestMessage request, string logFile)
        {
            List<TaskServiceTaskEventConstruct> logs = new List<TaskServiceTaskEventConstruct>();

            List<string> codesFilter = new List<string>();

            if (request.StatusCodeFilter != TaskServiceEventStatusCodeFilter_t.None)
            {
                if ((request.StatusCodeFilter & TaskServiceEventStatusCodeFilter_t.Success) == TaskServiceEventStatusCodeFilter_t.Success)
                {
                    codesFilter.Add("TASKSTART");
                    codesFilter.Add("TASKSUCCESS");
                    codesFilter.Add("STEPSTART");
                    codesFilter.Add("STEPEND");
                    codesFilter.Add("STEPDETAIL");
                    codesFilter.Add("STEPINFO");
                    codesFilter.Add("UNKNOWN");
                }
                if ((request.StatusCodeFilter & TaskServiceEventStatusCodeFilter_t.Error) == TaskServiceEventStatusCodeFilter_t.Error)
                {
                    codesFilter.Add("TASKFAILURE");
                    codesFilter.Add("STEPFAIL");
                }
                if ((request.StatusCodeFilter & TaskServiceEventStatusCodeFilter_t.Aborted) == TaskServiceEventStatusCodeFilter_t.Aborted)
                {
                    codesFilter.Add("TASKABORTED");
                }
                if ((request.StatusCodeFilter & TaskServiceEventStatusCodeFilter_t.Stopped) == TaskServiceEventStatusCodeFilter_t.Stopped)
                {
                    codesFilter.Add("TASKSTOPPED");
                }
            }



            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (FileStream fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fs))
            {
                // Rows are produced lazily, so enumeration has to finish inside these using blocks
                // while the stream is open. Each row needs at least ten fields; a shorter one
                // throws ArgumentOutOfRangeException out of the whole call, since nothing on this
                // path catches it.
                foreach (IList<string> line in LogReader.FromReader(reader, ','))
                {
                    // An unparseable timestamp becomes DateTime.MinValue, which fails the range
                    // test below unless BeginDate is itself MinValue.
                    DateTime timestamp = LogReader.ParseDateTime(line[0]);

                    int minCompare = DateTime.Compare(timestamp, request.BeginDate);
                    int maxCompare = DateTime.Compare(timestamp, request.EndDate);

                    // Both bounds are inclusive: with BeginDate at 10:00:00 and EndDate at
                    // 11:00:00, rows stamped exactly 10:00:00 or 11:00:00 are kept and one at
                    // 11:00:01 is dropped.
                    if (minCompare < 0 || maxCompare > 0)
                    {
                        continue;
                    }

                    // An empty task ID list means no filtering; otherwise column 6 must match one
                    // of its entries.
                    if (request.TaskIDsFilter.Count > 0 && !request.TaskIDsFilter.Contains(line[6]))
                    {
                        continue;
                    }

                    if (request.TaskInstanceIDsFilter.Count > 0)
                    {

                    }

                    if (request.TaskNamesFilter.Count > 0)
                    {

                    }

                    if (codesFilter.Count > 0)
                    {
                    }

                    TaskServiceTaskEventConstruct log = new TaskServiceTaskEventConstruct();
                    log.Type = TaskServiceEventLogType_t.Task;
                    log.DateTime = timestamp;
                    log.MachineName = line[1];
                    log.TaskName = line[2];
                    log.CodeText = line[3];
                    // Empty or non-numeric number fields become 0 through ParseInt instead of
                    // failing the row.
                    log.StepNumber = LogReader.ParseInt(line[4]);
                    log.Description = line[5];
                    log.TaskID = line[6];
                    log.RunningTaskID = line[7];
                    log.Milliseconds = LogReader.ParseInt(line[8]);
                    log.ResultCode = LogReader.ParseInt(line[9]);

                    // Maps code text to an event type with exact, case-sensitive comparisons; any
                    // other text leaves EventType unset here.
                    if (log.CodeText == "TASKSTART")
                    {
                        log.EventType = TaskServiceTaskEventType_t.Started;
                    }
                    else if (log.CodeText == "TASKSUCCESS")
                    {
                        log.EventType = TaskServiceTaskEventType_t.Success;
                    }
                    else if (log.CodeText == "TASKFAILURE")
                    {
                        log.EventType = TaskServiceTaskEventType_t.Failure;
                    }
                    else if (log.CodeText == "TASKSTOPPED")
                    {
                        log.EventType = TaskServiceTaskEventType_t.Stopped;
                    }
                    else if (log.CodeText == "TASKABORTED")
                    {
                        log.EventType = TaskServiceTaskEventType_t.Aborted;
                    }
                    else if (log.CodeText == "STEPSTART")
                    {
                        log.EventType = TaskServiceTaskEventType_t.StepStarted;
                    }
                    else if (log.CodeText == "STEPEND")
                    {
                        log.EventType = TaskServiceTaskEventType_t.StepEnded;
                    }
                    else if (log.CodeText == "STEPFAIL")
                    {
                        log.EventType = TaskServiceTaskEventType_t.StepFail;
                    }
                    else if (log.CodeText == "STEPDETAIL")
                    {
                        log.EventType = TaskServiceTaskEventType_t.StepDetail;
                    }
                    else if (log.CodeText == "STEPINFO")
                    {
                        log.EventType = TaskServiceTaskEventType_t.StepInfo;
                    }
                    else if (log.CodeText == "UNKNOWN")
                    {
                        log.EventType = TaskServiceTaskEventType_t.Unknown;
                    }

                    logs.Add(log);
                }
            }

            ArrayList toReturn;

            // When more rows match than MaxRecords allows, only the newest are kept, sorted newest
            // first; otherwise rows stay in file order. With 5 matches and MaxRecords 3, the three
            // latest timestamps are returned in descending order.
            if (logs.Count > request.MaxRecords)
            {
                IEnumerable<TaskServiceTaskEventConstruct> resultData = logs.OrderByDescending(log => log.DateTime).Take((int)request.MaxRecords);
                toReturn = new ArrayList(resultData.ToArray());
            }
            else
            {
                toReturn = new ArrayList(logs);
            }

            return toReturn;
        }

        /// <summary>
        /// Reads an audit log with columns 0 timestamp, 1 machine, 2 code text, 3 task name and 4
        /// description. The task ID filter reads column 5, so rows need six fields while that
        /// filter is in use and five otherwise.
        /// </summary>
        private ArrayList FetchAuditLogs(GetEventsRequestMessage request, string logFile)
        {
            List<TaskServiceAuditEventConstruct> logs = new List<TaskServiceAuditEventConstruct>();

            using (FileStream fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fs))
            {
                foreach (IList<string> line in LogReader.FromReader(reader, ','))
                {
                    DateTime timestamp = LogReader.ParseDateTime(line[0]);

                    int minCompare = DateTime.Compare(timestamp, request.BeginDate);
                    int maxCompare = DateTime.Compare(timestamp, request.EndDate);

                    if (minCompare < 0 || maxCompare > 0)
                    {
                        continue;
                    }

                    if (request.TaskIDsFilter.Count > 0 && !request.TaskIDsFilter.Contains(line[5]))
                    {
                        continue;
                    }

                    TaskServiceAuditEventConstruct log = new TaskServiceAuditEventConstruct();
                    log.Type = TaskServiceEventLogType_t.Audit;
                    log.DateTime = LogReader.ParseDateTime(line[0]);
                    log.MachineName = line[1];
                    log.CodeText = line[2];
                    log.TaskName = line[3];
                    log.Description = line[4];

                    logs.Add(log);
                }
            }

            ArrayList toReturn;

            // The same cap as the task log: the newest MaxRecords entries, newest first, applied
            // only when the limit is exceeded.
            if (logs.Count > request.MaxRecords)
            {
                IEnumerable<TaskServiceAuditEventConstruct> resultData = logs.OrderByDescending(log => log.DateTime).Take((int)request.MaxRecords);
                toReturn = new ArrayList(resultData.ToArray());
            }
            else
            {
                toReturn = new ArrayList(logs);
            }

            return toReturn;
        }

        /// <summary>
        /// Reads a system log with columns 0 timestamp, 1 machine, 2 code text and 3 description;
        /// only the date range filters it.
        /// </summary>
        private ArrayList FetchSystemLogs(GetEventsRequestMessage request, string logFile)
        {
            List<TaskServiceSystemEventConstruct> logs = new List<TaskServiceSystemEventConstruct>();

            using (FileStream fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fs))
            {
                foreach (IList<string> line in LogReader.FromReader(reader, ','))
                {
                    DateTime timestamp = LogReader.ParseDateTime(line[0]);

                    int minCompare = DateTime.Compare(timestamp, request.BeginDate);
                    int maxCompare = DateTime.Compare(timestamp, request.EndDate);

                    if (minCompare < 0 || maxCompare > 0)
                    {
                        continue;
                    }

                    TaskServiceSystemEventConstruct log = new TaskServiceSystemEventConstruct();
                    log.Type = TaskServiceEventLogType_t.System;
                    log.DateTime = timestamp;
                    log.MachineName = line[1];
                    log.CodeText = line[2];
                    log.Description = line[3];

                    // Only DEBUG, INFO, WARNING and ERROR map to an event type; other code text
                    // leaves EventType unset here.
                    if (log.CodeText == "DEBUG")
                    {
                        log.EventType = TaskServiceSystemEventType_t.Debug;
                    }
                    else if (log.CodeText == "INFO")
                    {
                        log.EventType = TaskServiceSystemEventType_t.Information;
                    }
                    else if (log.CodeText == "WARNING")
                    {
                        log.EventType = TaskServiceSystemEventType_t.Warning;
                    }
                    else if (log.CodeText == "ERROR")
                    {
                        log.EventType = TaskServiceSystemEventType_t.Error;
                    }

                    logs.Add(log);
                }
            }

            ArrayList toReturn;

            if (logs.Count > request.MaxRecords)
            {
                IEnumerable<TaskServiceSystemEventConstruct> resultData = logs.OrderByDescending(log => log.DateTime).Take((int)request.MaxRecords);
                toReturn = new ArrayList(resultData.ToArray());
            }
            else
            {
                toReturn = new ArrayList(logs);
            }

            return toReturn;
        }

        /// <summary>
        /// Entry point for event queries: a missing file yields an empty list instead of an
        /// exception, and LogType picks which column layout the rows are read with.
        /// </summary>
        public GetEventsResponseMessage FetchLogs(GetEventsRequestMessage request, string logFile)
        {
            GetEventsResponseMessage response = new GetEventsResponseMessage();

            if (File.Exists(logFile))
            {
                if (request.LogType == TaskServiceEventLogType_t.Task)
                {
                    response.Events = FetchTaskLogs(request, logFile);
                }
                else if (request.LogType == TaskServiceEventLogType_t.Audit)
                {
                    response.Events = FetchAuditLogs(request, logFile);

                }
                else if (request.LogType == TaskServiceEventLogType_t.System)
                {
                    response.Events = FetchSystemLogs(request, logFile);
                }
            }
            else
            {
                response.Events = new ArrayList();
            }

            return response;
        }

        /// <summary>
        /// Builds one record per task run from the task log. Rows for the requested task are
        /// grouped by the running instance ID in column 7; the first row starts a record, and each
        /// later row updates its end time, description and result. A run logged as TASKSTART then
        /// TASKFAILURE gets both times and Failure, while a run with only TASKSTART stays Pending.
        /// </summary>
        public GetTaskHistoryEventsResponseMessage FetchTaskHistory(GetTaskHistoryEventsRequestMessage request, string logFile)
        {
            GetTaskHistoryEventsResponseMessage response = new GetTaskHistoryEventsResponseMessage();

            if (File.Exists(logFile))
            {
                // Only task-level codes count, so step rows never touch the history.
                List<string> eventTypes = new List<string>();
                eventTypes.Add("TASKSTART");
                eventTypes.Add("TASKSUCCESS");
                eventTypes.Add("TASKFAILURE");
                eventTypes.Add("TASKABORTED");
                eventTypes.Add("TASKSTOPPED");

                Dictionary<string, TaskServiceTaskHistoryEventConstruct> result = new Dictionary<string, TaskServiceTaskHistoryEventConstruct>();

                using (FileStream fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(fs))
                {
                    foreach (IList<string> line in LogReader.FromReader(reader, ','))
                    {
                        // Any exception while reading a row, such as an index error on a row with
                        // too few fields, is caught and the row skipped, so one bad row does not
                        // end the scan.
                        try
                        {
                            // Checked first, so rows for other tasks are skipped before any
                            // parsing; string.Equals compares ordinally and is case-sensitive.
                            if (!request.TaskID.Equals(line[6]))
                            {
                                continue;
                            }

                            string codeText = line[3];

                            if (!eventTypes.Contains(codeText))
                            {
                                continue;
                            }

                            DateTime timestamp = LogReader.ParseDateTime(line[0]);

                            int minCompare = DateTime.Compare(timestamp, request.BeginDate);
                            int maxCompare = DateTime.Compare(timestamp, request.EndDate);

                            if (minCompare < 0 || maxCompare > 0)
                            {
                                continue;
                            }

                            string instanceId = line[7];

                            // Rows without an instance ID can't be grouped into a run and are
                            // dropped.
                            if (string.IsNullOrWhiteSpace(instanceId))
                            {
                                continue;
                            }

                            // Later rows for a known run overwrite EndDateTime and Description, so
                            // the last matching row in file order sets them; the result comes from
                            // the last success, failure, stop or abort row.
                            if (result.ContainsKey(instanceId))
                            {
                                TaskServiceTaskHistoryEventConstruct log = result[instanceId];

                                if (log != null)
                                {
                                    log.EndDateTime = timestamp;
                                    log.Description = line[5];

                                    if (codeText.Equals("TASKSUCCESS"))
                                    {
                                        log.ExecutionResult = RunResult.Success;
                                    }
                                    else if (codeText.Equals("TASKFAILURE"))
                                    {
                                        log.ExecutionResult = RunResult.Failure;
                                    }
                                    else if (codeText.Equals("TASKSTOPPED"))
                                    {
                                        log.ExecutionResult = RunResult.Stopped;
                                    }
                                    else if (codeText.Equals("TASKABORTED"))
                                    {
                                        log.ExecutionResult = RunResult.Aborted;
                                    }
                                }
                            }
                            else
                            {
                                // A new run starts as Pending. StartDateTime is set only when this
                                // first row is a TASKSTART, so a run whose start fell before
                                // BeginDate gets no start time here.
                                TaskServiceTaskHistoryEventConstruct log = new TaskServiceTaskHistoryEventConstruct();
                                log.ExecutionResult = RunResult.Pending;
                                log.MachineName = line[1];
                                log.TaskName = line[2];
                                log.TaskID = line[6];
                                log.Description = line[5];
                                log.InstanceID = instanceId;

                                if (codeText.Equals("TASKSTART"))
                                {
                                    log.StartDateTime = timestamp;
                                }
                                result.Add(instanceId, log);
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                if (result.Count > 0)
                {
                    // Runs are returned with the earliest start first.
                    response.Events = new ArrayList(result.Values.OrderBy(historyLog => historyLog.StartDateTime).ToArray());
                }
            }
            else
            {
                response.Events = new ArrayList();
            }

            return response;
        }

        /// <summary>
        /// Expects exactly yyyy-MM-dd HH-mm-ss, with hyphens between the time parts as well;
        /// anything else, including empty text, returns DateTime.MinValue instead of throwing.
        /// </summary>
        private static DateTime ParseDateTime(string input)
        {
            DateTime result;

            if (!DateTime.TryParseExact(input, "yyyy-MM-dd HH-mm-ss", enUS, System.Globalization.DateTimeStyles.None, out result))
            {
                return DateTime.MinValue;
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Returns 0 for empty or non-numeric text, so a missing number reads the same as a logged
        /// zero.
        /// </summary>
        private static int ParseInt(string input)
        {
            int result;

            if (!int.TryParse(input, out result))
            {
                return 0;
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Splits text into rows of fields and yields a new list per line, so callers can keep
        /// earlier rows. A double or single quote as a field's first character opens a quoted
        /// field, in which a doubled quote stands for one literal quote and commas and line breaks
        /// are kept. Unquoted fields end at a comma, CR or LF, and blank lines yield nothing.
        /// </summary>
        private static IEnumerable<IList<string>> FromReader(TextReader csv, char delimiter)
        {
            List<string> items = new List<string>();
            var sb = new System.Text.StringBuilder();
            while (csv.Peek() != -1)
            {
                var c = (char)csv.Read();
                // A delimiter seen at the start of a field means that field is empty: in a,,b the
                // first comma is consumed as the end of a, and this branch adds the empty middle
                // field.
                if (c == delimiter)
                {
                    items.Add("");
                }
                else
                    switch (c)
                    {
                        case '"':
                        case '\'':
                            {
                                // The closing quote must match the opening one. A quote followed
                                // by another quote is an escaped quote and is kept once; a quote
                                // followed by anything else ends the field, and that next
                                // character, already in c, decides below whether the row ends.
                                var quote_end = c;
                                c = (char)csv.Read();
                                var quoting = true;
                                while (quoting && csv.Peek() != -1)
                                {
                                    if (c == quote_end)
                                    {
                                        c = (char)csv.Read();
                                        if (c != quote_end) quoting = false;
                                    }
                                    if (quoting)
                                    {
                                        sb.Append(c);
                                        c = (char)csv.Read();
                                    }
                                }
                                items.Add(sb.ToString());
                                sb = new System.Text.StringBuilder();
                                // The character after the closing quote has been consumed. If it
                                // is LF the row ends here; if it is CR, the next outer pass reads
                                // the LF and ends the row in the line-break case.
                                if (c == '\n')
                                {
                                    yield return items;
                                    items = new List<string>();
                                }
                                break;
                            }
                        case '\n':
                        case '\r':
                            {
                                // With CRLF endings the CR ends the row and the LF then finds no
                                // fields, so it yields nothing; the same guard skips blank lines.
                                if (items.Count > 0)
                                {
                                    yield return items;
                                    sb.Clear();
                                    items = new List<string>();
                                }
                                break;
                            }
                        default:
                            {
                                // Reads to the end of the field; the terminating comma or line
                                // break is consumed here, so the outer loop starts on the next
                                // field.
                                while (c != ',' && c != '\r' && c != '\n' && csv.Peek() != -1)
                                {
                                    sb.Append(c);
                                    c = (char)csv.Read();
                                }
                                // At the end of input the loop stops before appending the last
                                // character read, so that character is added here unless it is a
                                // terminator. For a final line x,yz with no newline, z is added
                                // here.
                                if (csv.Peek() == -1 && c != ',' && c != '\r' && c != '\n') sb.Append(c);
                                items.Add(sb.ToString());
                                sb = new System.Text.StringBuilder();
                                // Only LF ends the row here; after a CR, the next outer pass reads
                                // the LF and yields.
                                if (c == '\n')
                                {
                                    if (items.Count > 0)
                                    {
                                        yield return items;
                                        sb.Clear();
                                        items = new List<string>();
                                    }
                                }
                                break;
                            }
                    }
                // a delimiter right before a line break or the end of the file leaves an empty last field
                if (c == delimiter && (csv.Peek() == -1 || csv.Peek() == '\r' || csv.Peek() == '\n')) items.Add("");
            }
            if (sb.Length > 0) items.Add(sb.ToString());
            // The last row is yielded even when the file does not end with a line break.
            if (items.Count > 0)
            {
                yield return items;
            }
        }
    }
}
