/*
 * Supplies the SQL Server table definitions and the SQL Server form of the insert for task step
 * events. Ids come from IDENTITY(1,1) columns. Text columns use ntext or nvarchar, and most
 * columns default to empty or zero rather than NULL. The step-message insert writes an amevents
 * row, then an amtasks row whose refevent is read from the current identity of amevents.
 */
using AutoMate.Logging.Entry;
using AutoMate.Utilities.v11;

namespace AutoMate.Logging.Targets
{
    internal class AutoMateDatabaseLoggingAdapterSqlServer : AutoMateDatabaseLoggingAdapter
    {
        internal AutoMateDatabaseLoggingAdapterSqlServer()
        {
            TableNames[TableTypes.TaskExecEvents] = "tasksexecevents";
            // Each definition here is a single statement and creates no separate indexes, unlike
            // the MySQL form.
            TableDefinitions[TableTypes.TaskExecEvents] = new string[] {"CREATE TABLE " + TableNames[TableTypes.TaskExecEvents] +" ("
                 + "eventid integer IDENTITY(1,1) PRIMARY KEY CLUSTERED, eventcode integer NOT NULL, eventdatetime datetime NOT NULL, "
                 + "runningtaskid varchar(50) NOT NULL, "
                 + "runningstepid varchar(50) DEFAULT '' NOT NULL, "
                 + "duration integer DEFAULT 0 NOT NULL, "
                 + "stepnumber integer DEFAULT 0 NOT NULL, "
                 + "resultcode integer DEFAULT 0 NOT NULL, "
                 + "resulttext ntext DEFAULT '' NOT NULL)"
            };

            TableNames[TableTypes.AMEvents] = "amevents";
            TableDefinitions[TableTypes.AMEvents] = new string[] { "CREATE TABLE " + TableNames[TableTypes.AMEvents] +" ("
                 + "eventid integer IDENTITY(1,1) PRIMARY KEY, "
                 + "eventcode smallint NOT NULL, "
                 + "eventdatetime datetime NOT NULL, "
                 + "usertypemessage smallint DEFAULT 0 NOT NULL, "
                 + "resultcode integer DEFAULT 0 NOT NULL, "
                 + "resulttext ntext DEFAULT '' NOT NULL, "
                 + "eventtype smallint DEFAULT 0 NOT NULL, "
                 + "configurationevent smallint DEFAULT 0 NOT NULL, "
                 + "remote smallint DEFAULT 0 NOT NULL, "
                 + "machineip varchar(30) DEFAULT '' NOT NULL, "
                 + "localmachinename nvarchar(100) DEFAULT '' NOT NULL, "
                 + "userloggedin nvarchar(100) DEFAULT '' NOT NULL)"
            };

            TableNames[TableTypes.Tasks] = "amtasks";
            // refevent has no default, so each insert must supply the amevents id.
            TableDefinitions[TableTypes.Tasks] = new string [] { "CREATE TABLE " + TableNames[TableTypes.Tasks] +" ("
                 + "recordid integer IDENTITY(1,1) PRIMARY KEY, "
                 + "taskname nvarchar(50) DEFAULT '' NOT NULL, "
                 + "taskid varchar(50) DEFAULT '' NOT NULL, "
                 + "runningtaskid varchar(50) DEFAULT '' NOT NULL, "
                 + "taskfile ntext DEFAULT '' NOT NULL, "
                 + "tasktag ntext DEFAULT '' NOT NULL, "
                 + "stepnumber integer DEFAULT 0 NOT NULL, "
                 + "steptag ntext DEFAULT '' NOT NULL, "
                 + "refevent integer NOT NULL)"
            };

            TableNames[TableTypes.StepMessages] = "stepmessages";
            TableDefinitions[TableTypes.StepMessages] = new string[] {"CREATE TABLE " + TableNames[TableTypes.StepMessages] +
                "("
                 + "messageid integer IDENTITY(1, 1) PRIMARY KEY, "
                 + "eventdatetime datetime NOT NULL, "
                 + "message ntext DEFAULT '' NOT NULL, "
                 + "runningstepid varchar(50) DEFAULT '' NOT NULL, "
                 + "runningtaskid varchar(50) DEFAULT '' NOT NULL)"
            };

        }

        protected override (string QueryString, string[] Parameters)[] InsertQueryStringForStepMessage(TaskEventEntry theEntry)
        {
            var theInsert = new (string, string[])[2];

            var fields = "EVENTCODE, EVENTDATETIME, USERTYPEMESSAGE, RESULTCODE, EVENTTYPE, REMOTE, RESULTTEXT";
            // Only the message is bound as a parameter. The event code and timestamp text are
            // placed into the SQL, with fixed 0, 0, 2 and 0 for USERTYPEMESSAGE, RESULTCODE,
            // EVENTTYPE and REMOTE.
            var values = string.Format("{0},'{1}',{2},{3},{4},{5},?", EntryEventTypeToLegacyValue(theEntry.Severity), DateTimeToString(theEntry.EntryDateTime), 0, 0, 2, 0);
            theInsert[0] = (string.Format("INSERT INTO {0} ({1}) VALUES ({2});", TableNames[TableTypes.AMEvents], fields, values), new[] { CleanseDbString(theEntry.Message) });

            var fields2 = "REFEVENT, STEPNUMBER, TASKNAME, TASKFILE, TASKID, RUNNINGTASKID";
            // StepNumber is placed directly into the SQL. The four ? markers take the task name,
            // an empty task file, the task id and the instance id, in that order.
            var values2 = string.Format("{0},?,?,?,?", theEntry.StepNumber);
            // IDENT_CURRENT('amevents') reads the last identity value generated for that table.
            // This ties the task row to the event row inserted just before it, so the two
            // statements must run in order.
            theInsert[1] = (string.Format("INSERT INTO {0} ({1}) SELECT IDENT_CURRENT('{2}'), {3};", TableNames[TableTypes.Tasks], fields2, TableNames[TableTypes.AMEvents], values2),
                new[] { CleanseDbString(theEntry.TaskName), string.Empty, CleanseDbString(theEntry.TaskId), CleanseDbString(theEntry.InstanceId) });

            return theInsert;
        }
    }
}
