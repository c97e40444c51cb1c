/*
 * Supplies the MySQL table names and CREATE TABLE statements for the four logging tables, plus the
 * statement run at the start of each session. The constructor fills the base class's TableNames
 * and TableDefinitions, indexed by TableTypes. Here each definition is an array holding a single
 * statement, with its indexes declared inline. Ids come from AUTO_INCREMENT primary keys.
 */
namespace AutoMate.Logging.Targets
{
    internal class AutoMateDatabaseLoggingAdapterMySql : AutoMateDatabaseLoggingAdapter
    {

        internal AutoMateDatabaseLoggingAdapterMySql()
        {
            // Each name is also built into its CREATE statement, so changing a name here changes
            // the table that the definition creates.
            TableNames[TableTypes.TaskExecEvents] = "tasksexecevents";
            // Most columns are NOT NULL, because querying for NULL values does not return proper values in MySQL.
            // To get around this, we just use a default value of '' (for varchar type) or 0 for ints.
            TableDefinitions[TableTypes.TaskExecEvents] = new string[]
            {"CREATE TABLE " + TableNames[TableTypes.TaskExecEvents] +" ("
                 + "eventid integer AUTO_INCREMENT PRIMARY KEY, eventcode integer NOT NULL, eventdatetime datetime NOT NULL, "
                 + "runningtaskid varchar(50) NOT NULL, "
                 // Though the user can assign their own runningstepid, if it is not assigned we just assign a blank value for that column.
                 + "runningstepid varchar(50) DEFAULT '' NOT NULL, duration integer DEFAULT 0 NOT NULL,"
                 + "stepnumber integer DEFAULT 0 NOT NULL,resultcode integer DEFAULT 0 NOT NULL,resulttext text character set utf8,"
                 + "INDEX IDXTEE_RUNNINGTASKID (RUNNINGTASKID),INDEX IDXTEE_EVENTDATE (EVENTDATETIME),INDEX IDXTEE_EVENTCODE (EVENTCODE))"
            };

            // amevents holds one row per event. amtasks rows point back to it through refevent.
            TableNames[TableTypes.AMEvents] = "amevents";
            TableDefinitions[TableTypes.AMEvents] = new string[] 
                {"CREATE TABLE " + TableNames[TableTypes.AMEvents] +" ("
                 + "eventid integer AUTO_INCREMENT PRIMARY KEY, "
                 + "eventcode smallint NOT NULL, "
                 + "eventdatetime datetime NOT NULL, "
                 + "usertypemessage smallint DEFAULT 0 NOT NULL, "
                 + "resultcode integer DEFAULT 0 NOT NULL, "
                 + "resulttext text character set utf8, "
                 + "eventtype integer DEFAULT 0 NOT NULL, "
                 + "configurationevent smallint DEFAULT 0 NOT NULL, "
                 + "remote smallint DEFAULT 0 NOT NULL, "
                 + "machineip varchar(30) DEFAULT '' NOT NULL, "
                 + "localmachinename varchar(100) character set utf8 DEFAULT '' NOT NULL, "
                 + "userloggedin varchar(100) character set utf8 DEFAULT '' NOT NULL, "
                 + "INDEX IDXEVENTS_EVENTCODE(EVENTCODE), "
                 + "INDEX IDXEVENTS_EVENTDATETIME(EVENTDATETIME), "
                 + "INDEX IDXEVENTS_EVENTTYPE(EVENTTYPE))"

                 };


            // refevent is NOT NULL and has no default, so every amtasks insert must supply the
            // matching amevents id. The column is indexed, as is taskname.
            TableNames[TableTypes.Tasks] = "amtasks";
            TableDefinitions[TableTypes.Tasks] = new string[] {"CREATE TABLE " + TableNames[TableTypes.Tasks] +" ("
                 + "recordid integer AUTO_INCREMENT PRIMARY KEY, "
                 + "taskname varchar(50) character set utf8 DEFAULT '' NOT NULL, "
                 + "taskid varchar(50) DEFAULT '' NOT NULL, "
                 + "runningtaskid varchar(50) DEFAULT '' NOT NULL, "
                 + "taskfile text character set utf8, "
                 + "tasktag text character set utf8, "
                 + "stepnumber integer DEFAULT 0 NOT NULL, "
                 + "steptag text character set utf8, "
                 + "refevent integer NOT NULL, "
                 + "INDEX IDXTASKS_REFEVENT(REFEVENT), "
                 + "INDEX IDXTASKS_TASKNAME(TASKNAME))"
                 };


            // stepmessages ties a message to running step and task ids. Those ids default to empty
            // strings rather than NULL.
            TableNames[TableTypes.StepMessages] = "stepmessages";
            TableDefinitions[TableTypes.StepMessages] = new string[] {"CREATE TABLE " + TableNames[TableTypes.StepMessages] +" ("
                 + "messageid integer AUTO_INCREMENT PRIMARY KEY, "
                 + "eventdatetime datetime NOT NULL, "
                 + "message text character set utf8, "
                 + "runningstepid varchar(50) DEFAULT '' NOT NULL, "
                 + "runningtaskid varchar(50) DEFAULT '' NOT NULL)"
                 };
        }


        /// <summary>
        /// NO_BACKSLASH_ESCAPES makes MySQL treat backslashes in string literals as ordinary
        /// characters, so values such as Windows paths are stored as written. Setting sql_mode this
        /// way replaces the whole session mode list.
        /// </summary>
        public override string[] SessionSetupQueries()
        {
            return new string[] {"SET SESSION sql_mode='NO_BACKSLASH_ESCAPES'"};
        }
    }
}
