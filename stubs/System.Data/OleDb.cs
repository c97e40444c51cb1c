// Stand-in for the OLE DB types of System.Data (System.Data.OleDb) that the database logging
// targets name. Mono does not implement OLE DB and no OLE DB provider is installed here; it is
// compiled into AutoMate.Logging only when not building on Windows. As on Windows, a connection
// string that names no Provider is refused with ArgumentException (the targets then fall back to
// ODBC); one that names a Provider cannot be opened, as that provider is not registered.
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : IDisposable
    {
        public OleDbConnection(string ConnectionString)
        {
            if (!new DbConnectionStringBuilder { ConnectionString = ConnectionString }.ContainsKey("Provider"))
                throw new ArgumentException("An OLE DB Provider was not specified in the ConnectionString.");
        }

        public void Open()
        {
            throw new InvalidOperationException("No OLE DB provider is registered on this machine.");
        }

        public DataTable GetSchema(string CollectionName)
        {
            throw new InvalidOperationException("The connection is not open.");
        }

        public void Dispose()
        {
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        public OleDbCommand(string CommandText, OleDbConnection Connection)
        {
        }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        /// <summary>
        /// Returns nothing here, unlike System.Data, where ExecuteNonQuery returns the number of
        /// rows affected.
        /// </summary>
        public void ExecuteNonQuery()
        {
            throw new InvalidOperationException("ExecuteNonQuery requires an open connection.");
        }

        public OleDbDataReader ExecuteReader()
        {
            throw new InvalidOperationException("ExecuteReader requires an open connection.");
        }

        public void Dispose()
        {
        }
    }

    // The values of a command's ? markers, in order
    public sealed class OleDbParameterCollection : List<object>
    {
        public void AddWithValue(string ParameterName, object Value)
        {
            Add(Value);
        }
    }

    public sealed class OleDbDataReader
    {
        private OleDbDataReader()
        {
        }

        public bool HasRows { get; private set; }

        public void Close()
        {
        }
    }

    public sealed class OleDbException : DbException
    {
        private OleDbException()
        {
        }
    }
}
