/*
 * Supplies the Oracle table definitions and the Oracle form of the insert for task step events.
 * Each table is created by a list of statements: the CREATE TABLE, then a sequence, then a BEFORE
 * INSERT trigger that fills the id column. These must run in that order. The step-message insert
 * writes an amevents row, then an amtasks row that reads the sequence's current value to link back
 * to it, so both must run in order on one session.
 */
namespace AutoMate.Logging.Targets
{
    using Entry;

    internal class AutoMateDatabaseLoggingAdapterOracle : AutoMateDatabaseLoggingAdapter
    {
        internal AutoMateDatabaseLoggingAdapterOracle()
        {
            TableNames[TableTypes.TaskExecEvents] = "tasksexecevents";

            var creationQueries = new System.Collections.Generic.List<string>();

            // Here the id column is a plain integer key with no default, because the trigger added
            // below fills it. Most text columns are nullable.
            creationQueries.Add("CREATE TABLE " + TableNames[TableTypes.TaskExecEvents] + " ("
                + "eventid integer PRIMARY KEY, eventcode integer NOT NULL, eventdatetime timestamp NOT NULL, "
                + "runningtaskid varchar(50), "
                + "runningstepid varchar(50), "
                + "duration integer DEFAULT 0 NOT NULL, "
                + "stepnumber integer DEFAULT 0 NOT NULL, "
                + "resultcode integer DEFAULT 0 NOT NULL, "
                + "resulttext clob)");

            // in Oracle the identity column table creation has to be split into 3 different statements
            foreach (string q in GetQueriesForOracleIdentityColumn(TableNames[TableTypes.TaskExecEvents], "eventid"))
            {
                creationQueries.Add(q);
            }

            // Three statements, run in order: table, sequence, trigger.
            TableDefinitions[TableTypes.TaskExecEvents] = creationQueries.ToArray();


            TableNames[TableTypes.AMEvents] = "amevents";
            creationQueries = new System.Collections.Generic.List<string>();
            creationQueries.Add("CREATE TABLE " + TableNames[TableTypes.AMEvents] + " ("
                + "eventid integer PRIMARY KEY, eventcode smallint NOT NULL, eventdatetime timestamp NOT NULL, "
                + "usertypemessage smallint DEFAULT 0 NOT NULL, "
                + "resultcode integer DEFAULT 0 NOT NULL, "
                + "resulttext clob, "
                + "eventtype integer DEFAULT 0 NOT NULL, "
                + "configurationevent smallint DEFAULT 0 NOT NULL, "
                + "remote smallint DEFAULT 0 NOT NULL, "
                + "machineip varchar(30), "
                + "localmachinename varchar(100), "
                + "userloggedin varchar(100))"
                 );
            foreach (string q in GetQueriesForOracleIdentityColumn(TableNames[TableTypes.AMEvents], "eventid"))
            {
                creationQueries.Add(q);
            }
            TableDefinitions[TableTypes.AMEvents] = creationQueries.ToArray();


  
            TableNames[TableTypes.Tasks] = "amtasks";
            creationQueries = new System.Collections.Generic.List<string>();
            creationQueries.Add(
                "CREATE TABLE " + TableNames[TableTypes.Tasks] + " ("
                + "recordid integer PRIMARY KEY, taskname varchar(50), taskid varchar(50), runningtaskid varchar(50), taskfile clob, tasktag clob, "
                + "stepnumber integer DEFAULT 0 NOT NULL, "
                + "steptag clob, "
                + "refevent integer NOT NULL)"
                );
            foreach (string q in GetQueriesForOracleIdentityColumn(TableNames[TableTypes.Tasks], "recordid"))
            {
                creationQueries.Add(q);
            }
            TableDefinitions[TableTypes.Tasks] = creationQueries.ToArray();

            TableNames[TableTypes.StepMessages] = "stepmessages";
            creationQueries = new System.Collections.Generic.List<string>();
            creationQueries.Add("CREATE TABLE " + TableNames[TableTypes.StepMessages] + " ("
                + "messageid integer PRIMARY KEY, eventdatetime timestamp NOT NULL, "
                + "message clob, "
                + "runningstepid varchar(50), "
                + "runningtaskid varchar(50))"
                );
            foreach (string q in GetQueriesForOracleIdentityColumn(TableNames[TableTypes.StepMessages], "messageid"))
            {
                creationQueries.Add(q);
            }
            TableDefinitions[TableTypes.StepMessages] = creationQueries.ToArray();
        }

        /// <summary>
        /// Since Oracle does not support identity columns, we need to do something a bit more complicated.
        /// For details, see http://www.dba-oracle.com/t_identity_columns.htm
        /// </summary>
        /// <returns></returns>
        private string[] GetQueriesForOracleIdentityColumn(string TableName, string Column)
        {
            // Example: table amevents and column eventid give CREATE SEQUENCE amevents_seq and a
            // trigger amevents_trg that sets :new.eventid from amevents_seq.nextval for each
            // inserted row. The sequence has no OR REPLACE, so running this on a schema where it
            // exists raises an error, while the trigger is simply replaced.
            var sequenceName = TableName + "_seq";
            var theSequenceCreationCommand = string.Format("CREATE SEQUENCE {0}", sequenceName);
            var theTriggerCreationCommand = string.Format("CREATE OR REPLACE TRIGGER {0}_trg BEFORE INSERT ON {0} FOR EACH ROW BEGIN SELECT {1}.nextval INTO :new.{2} from dual;end;", TableName, sequenceName, Column);

            return new string[] { theSequenceCreationCommand, theTriggerCreationCommand };
        }


        public override string[] SessionSetupQueries()
        {
            // The setting lasts only for this session, so it has to run on each connection before
            // inserts that write timestamps as quoted text.
            return new string[] { "ALTER SESSION SET NLS_TIMESTAMP_FORMAT = 'YYYY-MM-DD HH24:MI:SS.FF';" };  // format for to_timestamp
        }

        protected override (string QueryString, string[] Parameters)[] InsertQueryStringForStepMessage(TaskEventEntry theEntry)
        {
            // Two statements: the event row first, then the task row that links to it.
            var theInsert = new (string, string[])[2];

            var fields = "EVENTCODE, EVENTDATETIME, USERTYPEMESSAGE, RESULTCODE, EVENTTYPE, REMOTE, RESULTTEXT";
            // Only the message text is bound as a parameter. The event code and the timestamp text
            // are placed into the SQL, along with fixed values 0, 0, 2 and 0 for USERTYPEMESSAGE,
            // RESULTCODE, EVENTTYPE and REMOTE.
            var values = string.Format("{0},'{1}',{2},{3},{4},{5},?", EntryEventTypeToLegacyValue(theEntry.Severity), DateTimeToString(theEntry.EntryDateTime), 0, 0, 2, 0);
            theInsert[0] = (string.Format("INSERT INTO {0} ({1}) VALUES ({2});", TableNames[TableTypes.AMEvents], fields, values), new[] { CleanseDbString(theEntry.Message) });

            var fields2 = "REFEVENT, STEPNUMBER, TASKNAME, TASKFILE, TASKID, RUNNINGTASKID";
            // StepNumber is placed directly into the SQL. The four ? markers take the task name,
            // an empty task file, the task id and the instance id, in that order.
            var values2 = string.Format("{0},?,?,?,?", theEntry.StepNumber);
            // currval is the value the trigger just drew from amevents_seq for the row the first
            // statement inserted. Oracle tracks currval per session, and it is only defined after
            // nextval has been called in that session. Selecting from dual makes this an INSERT
            // ... SELECT.
            theInsert[1] = (string.Format("INSERT INTO {0} ({1}) SELECT {2}_seq.currval, {3} FROM dual;", TableNames[TableTypes.Tasks], fields2, TableNames[TableTypes.AMEvents], values2), // currval is for the sequence, not the table
                new[] { CleanseDbString(theEntry.TaskName), string.Empty, CleanseDbString(theEntry.TaskId), CleanseDbString(theEntry.InstanceId) });

            return theInsert;
        }
    }
}
