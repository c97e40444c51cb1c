/*
 * Adds a server-specific adapter to the database target; the adapter holds the schema and the
 * insert statements. The base constructor opens the connection and settles ServerType, then calls
 * InitializeAdapter. So the adapter exists before any subclass constructor body runs.
 * CreateTablesIfNecessary passes the adapter the connection that was opened, preferring ODBC.
 */
using AutoMate.Logging.Entry;
using System;

namespace AutoMate.Logging.Targets
{
    public abstract class AutoMateDatabaseLoggingTarget : DatabaseLoggingTarget
    {
        internal AutoMateDatabaseLoggingAdapter m_DatabaseAdapter = null;

        public AutoMateDatabaseLoggingTarget(DatabaseServerType theServerType, string theConnectionString)
            : base(theServerType, theConnectionString)
        {
        }

        protected void CreateTablesIfNecessary()
        {
            if (theOdbcConnection != null)
                m_DatabaseAdapter.CreateTablesIfNecessary(theOdbcConnection);
            else if (theOleDbConnection != null)
                m_DatabaseAdapter.CreateTablesIfNecessary(theOleDbConnection);
        }

        protected override void InitializeAdapter()
        {
            switch (ServerType)
            {
                case DatabaseServerType.MySql:
                    m_DatabaseAdapter = new AutoMateDatabaseLoggingAdapterMySql();
                    break;
                case DatabaseServerType.SqlServer:
                    m_DatabaseAdapter = new AutoMateDatabaseLoggingAdapterSqlServer();
                    break;
                case DatabaseServerType.Oracle:
                    m_DatabaseAdapter = new AutoMateDatabaseLoggingAdapterOracle();
                    break;
                default:
                    // The base constructor replaces Unknown with a concrete type before this call,
                    // so this case is reached only for values outside the enum.
                    throw new Exception("Unsupported database type");
            }
        }
    }
}
