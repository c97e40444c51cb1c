/*
 * Builds parameterised SQL that records task step events in a set of event tables, and creates
 * those tables when absent over ODBC or OLE DB. Subclasses fill TableNames and TableDefinitions.
 * GetInsertQueryString routes an entry by its EventType to a builder that returns one or more
 * (query, parameters) pairs in the order they must run. Fixed numbers and the formatted timestamp
 * are written into the SQL text. Free text and identifiers travel as positional ? parameters,
 * whose array order matches the placeholders.
 */
using AutoMate.Logging.Entry;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;

// This class is for inheritance only
namespace AutoMate.Logging.Targets
{
    abstract class AutoMateDatabaseLoggingAdapter
    {
        /// <summary>
        /// These are the keys for TableNames and TableDefinitions. Each builder looks its table up
        /// by one of them, so a subclass must supply a name for every type the builders it uses
        /// need, or the lookup throws.
        /// </summary>
        public enum TableTypes { TaskExecEvents, AMEvents, Tasks, StepMessages }

        public Dictionary<TableTypes, string> TableNames = new Dictionary<TableTypes, string>();
        /// <summary>
        /// For each table, the statements run in array order to create it.
        /// </summary>
        public Dictionary<TableTypes, string[]> TableDefinitions = new Dictionary<TableTypes, string[]>();

        protected string DateTimeToString(DateTime DateTimeValue)
        {
            // A fixed pattern with milliseconds and the invariant culture keep the stamp the same
            // whatever the machine's culture.
            return DateTimeValue.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        // Values go to the database as command parameters; a missing one is stored as an empty string
        protected string CleanseDbString(string ToCleanse)
        {
            return ToCleanse ?? string.Empty;
        }

        public void CreateTablesIfNecessary(OdbcConnection connection)
        {
            foreach (var table in TableNames)
            {
                // TableNames[table.Key] is the same as table.Value. A table that exists is left
                // untouched, while a missing one needs an entry in TableDefinitions under the same
                // key or the lookup throws.
                if (!DoesTableExist(connection, TableNames[table.Key]))
                {
                    //these are create table statements realizing ODBC connection create might be worthless
                    foreach (var queryToRun in TableDefinitions[table.Key])
                    {
                        // Each statement runs on its own. If one throws, the rest for that table
                        // and all later tables are skipped.
                        using (OdbcCommand sCMD = new OdbcCommand(queryToRun, connection))
                        {
                            sCMD.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same steps as the ODBC overload, over an OLE DB connection.
        /// </summary>
        public void CreateTablesIfNecessary(OleDbConnection connection)
        {
            foreach (var table in TableNames)
            {
                if (!DoesTableExist(connection, TableNames[table.Key]))
                {
                    //these are create table statements realizing ODBC connection create might be worthless
                    foreach (var queryToRun in TableDefinitions[table.Key])
                    {
                        using (OleDbCommand sCMD = new OleDbCommand(queryToRun, connection))
                        {
                            sCMD.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        protected bool DoesTableExist(OleDbConnection connection, string TableName)
        {
            // Reads the provider's Tables schema on every call and scans its TABLE_NAME column.
            DataTable schema = connection.GetSchema("Tables");
            // The match ignores case, so a table reported as TASKS is found for the name tasks.
            var tables = schema.Rows.Cast<DataRow>().Where(x => x["TABLE_NAME"].ToString().ToLower() == TableName.ToLower()).ToList();
            return (tables.Count > 0);
        }

        protected bool DoesTableExist(OdbcConnection connection, string TableName)
        {
            DataTable schema = connection.GetSchema("Tables");
            var tables = schema.Rows.Cast<DataRow>().Where(x => x["TABLE_NAME"].ToString().ToLower() == TableName.ToLower()).ToList();
            return (tables.Count > 0);
        }

        protected int EventEntryTypeToLegacyResultValue(TaskEventEntry.TaskLogEventType theTaskLogEventType)
        {
            // Maps step end outcomes to the RESULTCODE stored with a step end row. Every other
            // event type gives -1.
            int LegacyValue = -1; // -1 is default for No Result.

            switch (theTaskLogEventType)
            {
                // Example: StepEndAbort gives 3, and StepStart gives -1 because it has no result.
                case TaskEventEntry.TaskLogEventType.StepEndSuccess:
                    LegacyValue = 0; // 0 is Success
                    break;
                case TaskEventEntry.TaskLogEventType.StepEndFail:
                    LegacyValue = 1; // 1 is Failure
                    break;
                case TaskEventEntry.TaskLogEventType.StepEndStop:
                    LegacyValue = 2; // 2 is Stopped
                    break;
                case TaskEventEntry.TaskLogEventType.StepEndAbort:
                    LegacyValue = 3; // 3 is Aborted
                    break;
                default:
                    LegacyValue = -1; // -1 is default for No Result.
                    break;
            }
            return LegacyValue;
        }

        //I know this has different values than others manually created mappings, but this is what is in the DB for Step start/end
        protected int EntryEventTypeToLegacyValue(EntrySeverity theSeverityType)
        {
            // Maps severity to the EVENTCODE of an AMEvents message row. An unlisted severity is
            // treated as Info (1002).
            int LegacyValue = 0;

            switch (theSeverityType)
            {
                case EntrySeverity.Info:
                    LegacyValue = 1002;
                    break;
                case EntrySeverity.Warning:
                    LegacyValue = 1000;
                    break;
                case EntrySeverity.Error:
                    LegacyValue = 1001;
                    break;
                case EntrySeverity.Debug:
                    LegacyValue = 1003;
                    break;
                default:
                    LegacyValue = 1002;
                    break;
            }

            return LegacyValue;
        }

        protected int EntryEventTypeToLegacyValue(TaskEventEntry.TaskLogEventType theTaskLogEventType)
        {
            // Only step events get a code here: StepStart gives 162 and each of the four step end
            // types gives 163. All other types leave 0.
            int LegacyValue = 0;

            switch (theTaskLogEventType)
            {
                case TaskEventEntry.TaskLogEventType.Unknown:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskStart:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskSuccess:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskFailure:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskStopped:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskAborted:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskCritical:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskEndedUnknown:
                    break;
                case TaskEventEntry.TaskLogEventType.StepStart:
                    LegacyValue = 162;
                    break;
                case TaskEventEntry.TaskLogEventType.StepEndSuccess:
                case TaskEventEntry.TaskLogEventType.StepEndFail:
                case TaskEventEntry.TaskLogEventType.StepEndStop:
                case TaskEventEntry.TaskLogEventType.StepEndAbort: 
                    LegacyValue = 163;
                    break;
                case TaskEventEntry.TaskLogEventType.StepDetail:
                    break;
                case TaskEventEntry.TaskLogEventType.StepInfo:
                    break;
                default:
                    break;
            }

            return LegacyValue;
        }

        public virtual string[] SessionSetupQueries()
        {
            // Returns an empty array unless a subclass overrides it.
            return new string[] { };
        }

        /// <summary>
        /// Subclasses can override this or any of the builders below to change the SQL for their
        /// database.
        /// </summary>
        public virtual (string QueryString, string[] Parameters)[] GetInsertQueryString(TaskEventEntry theEntry)
        {
            (string QueryString, string[] Parameters)[] FinalQueryToQueue = null;
            switch (theEntry.EventType)
            {
                case TaskEventEntry.TaskLogEventType.Unknown:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskStart:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskSuccess:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskFailure:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskStopped:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskAborted:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskCritical:
                    break;
                case TaskEventEntry.TaskLogEventType.TaskEndedUnknown:
                    break;
                case TaskEventEntry.TaskLogEventType.StepStart:
                    FinalQueryToQueue = InsertQueryStringForStepStart(theEntry);
                    break;
                case TaskEventEntry.TaskLogEventType.StepEndSuccess:
                case TaskEventEntry.TaskLogEventType.StepEndFail:
                case TaskEventEntry.TaskLogEventType.StepEndStop:
                case TaskEventEntry.TaskLogEventType.StepEndAbort:
                    FinalQueryToQueue = InsertQueryStringForStepEnd(theEntry);
                    break;
                case TaskEventEntry.TaskLogEventType.StepDetail:
                case TaskEventEntry.TaskLogEventType.StepInfo:
                    FinalQueryToQueue = InsertQueryStringForStepMessage(theEntry);
                    break;
                case TaskEventEntry.TaskLogEventType.StepInfoExtended:
                    FinalQueryToQueue = InsertQueryStringForStepMessageExtended(theEntry);
                    break;
                default:
                    break;
            }
            return FinalQueryToQueue;
        }

        protected virtual (string QueryString, string[] Parameters)[] InsertQueryStringForStepStart(TaskEventEntry theEntry)
        {
            // Each builder sizes its array to the number of statements it returns and fills every
            // slot.
            var queries = new (string, string[])[1];
            string columns = "EVENTCODE, EVENTDATETIME, STEPNUMBER, RUNNINGTASKID, RUNNINGSTEPID";
            // Example: a StepStart for step 4 yields 162,'<timestamp>',4,?,? with InstanceId and
            // StepInstanceId bound to the two placeholders in that order.
            string vals = string.Format(
                "{0},'{1}',{2},?,?",
                EntryEventTypeToLegacyValue(theEntry.EventType),
                DateTimeToString(theEntry.EntryDateTime),
                theEntry.StepNumber
            );
            queries[0] = (string.Format("INSERT INTO {0} ({1}) VALUES ({2});", this.TableNames[TableTypes.TaskExecEvents], columns, vals),
                new[] { CleanseDbString(theEntry.InstanceId), CleanseDbString(theEntry.StepInstanceId) });
            return queries;
        }

        protected virtual (string QueryString, string[] Parameters)[] InsertQueryStringForStepEnd(TaskEventEntry theEntry)
        {
            var queries = new (string, string[])[1];     
            string columns = "EVENTCODE, EVENTDATETIME, STEPNUMBER, DURATION, RESULTCODE, RUNNINGTASKID, RUNNINGSTEPID";
            // DURATION is always written as 0, and RESULTCODE comes from the end type. For
            // example, StepEndFail gives EVENTCODE 163 and RESULTCODE 1.
            string vals = string.Format(
                "{0}, '{1}', {2}, {3}, {4}, ?, ?",
                EntryEventTypeToLegacyValue(theEntry.EventType),
                DateTimeToString(theEntry.EntryDateTime),
                theEntry.StepNumber,
                0,
                EventEntryTypeToLegacyResultValue(theEntry.EventType)
            );
            // Uses the same table and parameter pair as a step start row. Only the columns and
            // values differ.
            queries[0] = (string.Format("INSERT INTO {0} ({1}) VALUES ({2});", this.TableNames[TableTypes.TaskExecEvents], columns, vals),
                new[] { CleanseDbString(theEntry.InstanceId), CleanseDbString(theEntry.StepInstanceId) });
            return queries;
        }

        protected virtual (string QueryString, string[] Parameters)[] InsertQueryStringForStepMessage(TaskEventEntry theEntry)
        {
            // Two statements, in this order: the message row in AMEvents, then a Tasks row that
            // points back at it.
            var queries = new (string, string[])[2];
            string columns = "EVENTCODE, EVENTDATETIME, USERTYPEMESSAGE, RESULTCODE, EVENTTYPE, REMOTE, RESULTTEXT";
            // USERTYPEMESSAGE, RESULTCODE and REMOTE are fixed at 0 and EVENTTYPE at 2. The
            // message text is the only parameter.
            string vals = string.Format(
            "{0},'{1}',{2},{3},{4},{5},?",
                EntryEventTypeToLegacyValue(theEntry.Severity),
                DateTimeToString(theEntry.EntryDateTime),
                0,
                0,
                2,
                0
            );
            queries[0] = (string.Format("INSERT INTO {0} ({1}) VALUES ({2});", this.TableNames[TableTypes.AMEvents], columns, vals),
                new[] { CleanseDbString(theEntry.Message) });

            columns = "REFEVENT, STEPNUMBER, TASKNAME, TASKFILE, TASKID, RUNNINGTASKID";
            vals = string.Format(
                "LAST_INSERT_ID(),{0},?,?,?,?",
                theEntry.StepNumber
            );
            queries[1] = (string.Format("INSERT INTO {0} ({1}) VALUES ({2});", this.TableNames[TableTypes.Tasks], columns, vals),
                new[] { CleanseDbString(theEntry.TaskName), string.Empty, CleanseDbString(theEntry.TaskId), CleanseDbString(theEntry.InstanceId) });
            
            return queries;
        }

        protected virtual (string QueryString, string[] Parameters)[] InsertQueryStringForStepMessageExtended(TaskEventEntry theEntry)
        {
            var queries = new (string, string[])[1];
            // Extended messages go to StepMessages in a single statement, with no event code. The
            // message, step instance id and task instance id are bound in that order.
            string columns = "EVENTDATETIME, MESSAGE, RUNNINGSTEPID, RUNNINGTASKID";
            string vals = string.Format(
                "'{0}',?, ?, ?",
                DateTimeToString(theEntry.EntryDateTime)
            );
            queries[0] = (string.Format("INSERT INTO {0} ({1}) VALUES ({2});", this.TableNames[TableTypes.StepMessages], columns, vals),
                new[] { CleanseDbString(theEntry.Message), CleanseDbString(theEntry.StepInstanceId), CleanseDbString(theEntry.InstanceId) });
            return queries;
        }
    }
}
