/*
 * Opens and holds a database connection for a logging target and runs statements on it. The
 * constructor tries OLE DB first and falls back to ODBC with a cleaned connection string. Every
 * helper prefers the ODBC connection when it is set. When the server type is Unknown, it probes
 * with dialect-specific queries, then calls the subclass's InitializeAdapter.
 */
using System;
using System.Data.Odbc;
using System.Data.OleDb;
using AutoMate.Utilities.v11;

namespace AutoMate.Logging.Targets
{
    public abstract class DatabaseLoggingTarget : LoggingTarget
    {
        public enum DatabaseServerType { Unknown, MySql, SqlServer, Oracle };

        public DatabaseServerType ServerType { get; protected set; }


        protected OdbcConnection theOdbcConnection = null;
        protected OleDbConnection theOleDbConnection = null;

        public string ConnectionString { get; protected set; }

        protected abstract void InitializeAdapter();

        public DatabaseLoggingTarget(DatabaseServerType theServerType, string theConnectionString)
        {
            LogType = LogTargetType.Database;
            ServerType = theServerType;
            ConnectionString = theConnectionString;

            // Only an ArgumentException from creating or opening the OLE DB connection switches to
            // ODBC. Any other failure leaves the constructor with that exception.
            try
            {
                theOleDbConnection = new OleDbConnection(ConnectionString);
                theOleDbConnection.Open();
            }
            catch (ArgumentException)
            {
                // ConnectionString is overwritten with the cleaned form, so afterwards the
                // property reports what ODBC was given.
                ConnectionString = PurifyOdbcConnectionString(ConnectionString);

                theOdbcConnection = new OdbcConnection(ConnectionString);
                theOdbcConnection.Open();
            }

            // Each probe returns false on a driver error, so the first query that runs and yields
            // rows decides the type. For example, a server that rejects SHOW VARIABLES falls
            // through to SELECT @@VERSION.
            if (ServerType == DatabaseServerType.Unknown)
            {
                // try it for MySQL
                if (QueryForHasRows("SHOW VARIABLES LIKE \"%version%\""))
                    ServerType = DatabaseServerType.MySql;
                else if (QueryForHasRows("SELECT @@VERSION"))
                    ServerType = DatabaseServerType.SqlServer;
                else if (QueryForHasRows("SELECT * FROM V$VERSION"))
                    ServerType = DatabaseServerType.Oracle;
                else
                    // Default to original behavior if we cannot see any database data of note
                    ServerType = DatabaseServerType.SqlServer;

            }
            // Called last, once ServerType is final, so the subclass can choose its adapter from
            // it. Because this is a virtual call made from a constructor, subclass constructor
            // bodies have not run yet.
            InitializeAdapter();
        }

        // separate from the EventQuery in the adapter in that this is just a quick "hey is something there or not."
        private bool QueryForHasRows(string queryString)
        {
            // Only ODBC and OLE DB exceptions count as no rows; other exception types propagate.
            var hasRows = false;

            try
            {
                if (theOdbcConnection != null)
                {
                    var odbcTestCommand = new OdbcCommand(queryString, theOdbcConnection);
                    var odbcTestReader = odbcTestCommand.ExecuteReader();
                    hasRows = odbcTestReader.HasRows;
                    odbcTestReader.Close();
                }
                else if (theOleDbConnection != null)
                {
                    var oleDbTestCommand = new OleDbCommand(queryString, theOleDbConnection);
                    var oleDbTestReader = oleDbTestCommand.ExecuteReader();
                    hasRows = oleDbTestReader.HasRows;
                    oleDbTestReader.Close();
                }
            }
            catch (OdbcException)
            {
                // no rows
            }
            catch (OleDbException)
            {
                // no rows
            }

            return hasRows;
        }

        // Parameters are the values of the query's ? markers, in order
        protected void ExecuteNonQuery(string queryString, params string[] Parameters)
        {
            // Both providers bind ? markers by position and ignore the name, so Parameters must
            // match the markers in count and order. Execution errors propagate, unlike in
            // QueryForHasRows.
            if (theOdbcConnection != null)
            {
                var odbcCommand = new OdbcCommand(queryString, theOdbcConnection);
                foreach (string Parameter in Parameters)
                    odbcCommand.Parameters.AddWithValue("?", Parameter);
                odbcCommand.ExecuteNonQuery();
            }
            else if (theOleDbConnection != null)
            {
                var oleDbCommand = new OleDbCommand(queryString, theOleDbConnection);
                foreach (string Parameter in Parameters)
                    oleDbCommand.Parameters.AddWithValue("?", Parameter);
                oleDbCommand.ExecuteNonQuery();
            }
        }

        public override void Dispose()
        {
            // base.Dispose runs first and waits on the target's pending tasks before either
            // connection is closed.
            base.Dispose();
            if (theOdbcConnection != null)
            {
                theOdbcConnection.Dispose();
                theOdbcConnection = null;
            }
            if (theOleDbConnection != null)
            {
                theOleDbConnection.Dispose();
                theOleDbConnection = null;
            }
        }

        protected string PurifyOdbcConnectionString(string ConnectionString)
        {
            bool IsDefaultDsn = false;
            // The default-DSN flag returned alongside the cleaned string is discarded.
            return StringUtilities.PurifyOdbcConnectionString(ConnectionString, out IsDefaultDsn);
        }
    }
}
