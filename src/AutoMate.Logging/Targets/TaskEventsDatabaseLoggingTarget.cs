/*
 * Writes task events to the database through the server-specific adapter and ignores any entry
 * that is not a TaskEventEntry.
 */
namespace AutoMate.Logging.Targets
{
    using Entry;
    
    public class TaskEventsDatabaseLoggingTarget : AutoMateDatabaseLoggingTarget
    {
        private bool CheckedForTables = false;
    
        public TaskEventsDatabaseLoggingTarget(DatabaseServerType theServerType, string theConnectionString)
            : base(theServerType, theConnectionString)
        {
        }

        public override void Write(EventEntry theEntry)
        {
            var TaskEvent = theEntry as TaskEventEntry;

            if (TaskEvent != null)
            {
                // Tables are created and session setup statements run before the first insert. The
                // flag is set only after both succeed, so a failure makes the next write try
                // again.
                if (!CheckedForTables)
                {
                    CreateTablesIfNecessary();
                    foreach (string q in m_DatabaseAdapter.SessionSetupQueries())
                        ExecuteNonQuery(q);
                    CheckedForTables = true;
                }

                // A null result means nothing is written for this event.
                var InsertQueryStrings = m_DatabaseAdapter.GetInsertQueryString(TaskEvent);
                if (InsertQueryStrings != null)
                {
                    foreach (var InsertQuery in InsertQueryStrings)
                        ExecuteNonQuery(InsertQuery.QueryString, InsertQuery.Parameters);
                }
            }
        }
    }
}
