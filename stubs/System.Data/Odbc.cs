// Stand-in for the ODBC types of System.Data (System.Data.Odbc) that the database logging targets
// name: a small bridge over unixODBC (libodbc.so.2). Mono's own OdbcConnection.GetSchema("Tables")
// fails, as its System.Data.dll lacks the ODBC metadata resource. It is compiled into
// AutoMate.Logging only when not building on Windows.
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Data.Odbc
{
    internal static class OdbcNative
    {
        private const string Library = "libodbc.so.2";

        internal const short SQL_HANDLE_ENV = 1;
        internal const short SQL_HANDLE_DBC = 2;
        internal const short SQL_HANDLE_STMT = 3;
        internal const short SQL_NTS = -3;
        internal const short SQL_C_WCHAR = -8;
        internal const short SQL_WVARCHAR = -9;
        internal const short SQL_PARAM_INPUT = 1;
        private const int SQL_ATTR_ODBC_VERSION = 200;
        private const int SQL_OV_ODBC3 = 3;
        internal const int SQL_ATTR_CURRENT_CATALOG = 109;

        [DllImport(Library)]
        private static extern short SQLAllocHandle(short HandleType, IntPtr InputHandle, out IntPtr OutputHandle);

        [DllImport(Library)]
        private static extern short SQLSetEnvAttr(IntPtr EnvironmentHandle, int Attribute, IntPtr Value, int StringLength);

        [DllImport(Library)]
        internal static extern short SQLFreeHandle(short HandleType, IntPtr Handle);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        internal static extern short SQLDriverConnectW(IntPtr ConnectionHandle, IntPtr WindowHandle, string InConnectionString, short StringLength1,
            IntPtr OutConnectionString, short BufferLength, IntPtr StringLength2, ushort DriverCompletion);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        internal static extern short SQLGetConnectAttrW(IntPtr ConnectionHandle, int Attribute, StringBuilder Value, int BufferLength, out int StringLength);

        [DllImport(Library)]
        internal static extern short SQLDisconnect(IntPtr ConnectionHandle);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        internal static extern short SQLExecDirectW(IntPtr StatementHandle, string StatementText, int TextLength);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        internal static extern short SQLTablesW(IntPtr StatementHandle, string CatalogName, short NameLength1, string SchemaName, short NameLength2,
            string TableName, short NameLength3, string TableType, short NameLength4);

        [DllImport(Library)]
        internal static extern short SQLBindParameter(IntPtr StatementHandle, ushort ParameterNumber, short InputOutputType, short ValueType, short ParameterType,
            IntPtr ColumnSize, short DecimalDigits, IntPtr ParameterValue, IntPtr BufferLength, IntPtr StrLenOrInd);

        [DllImport(Library)]
        internal static extern short SQLFetch(IntPtr StatementHandle);

        [DllImport(Library)]
        internal static extern short SQLGetData(IntPtr StatementHandle, ushort ColumnNumber, short TargetType, byte[] TargetValue, IntPtr BufferLength, out IntPtr StrLenOrInd);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        private static extern short SQLGetDiagRecW(short HandleType, IntPtr Handle, short RecNumber, StringBuilder SqlState, out int NativeError,
            StringBuilder MessageText, short BufferLength, out short TextLength);

        // SQL_SUCCESS, SQL_SUCCESS_WITH_INFO
        internal static bool Succeeded(short Result)
        {
            return Result == 0 || Result == 1;
        }

        // Throws the driver's message unless the call succeeded or found no data (SQL_NO_DATA)
        internal static void Check(short Result, short HandleType, IntPtr Handle)
        {
            if (Succeeded(Result) || Result == 100) return;
            var state = new StringBuilder(6);
            var message = new StringBuilder(1024);
            int nativeError;
            short length;
            if (!Succeeded(SQLGetDiagRecW(HandleType, Handle, 1, state, out nativeError, message, (short)message.Capacity, out length)))
                throw new OdbcException("ODBC call failed with no diagnostic record");
            throw new OdbcException(string.Format("ERROR [{0}] {1}", state, message));
        }

        internal static IntPtr Allocate(short HandleType, IntPtr InputHandle)
        {
            IntPtr handle;
            // a failed allocation leaves its diagnostics on the parent handle (environment, then connection)
            Check(SQLAllocHandle(HandleType, InputHandle, out handle), (short)(HandleType - 1), InputHandle);
            if (HandleType == SQL_HANDLE_ENV)
                Check(SQLSetEnvAttr(handle, SQL_ATTR_ODBC_VERSION, (IntPtr)SQL_OV_ODBC3, 0), SQL_HANDLE_ENV, handle);
            return handle;
        }
    }

    public sealed class OdbcConnection : IDisposable
    {
        private readonly string m_ConnectionString;
        private IntPtr m_Environment = IntPtr.Zero;
        internal IntPtr m_Connection = IntPtr.Zero;

        public OdbcConnection(string ConnectionString)
        {
            m_ConnectionString = ConnectionString;
        }

        public void Open()
        {
            m_Environment = OdbcNative.Allocate(OdbcNative.SQL_HANDLE_ENV, IntPtr.Zero);
            m_Connection = OdbcNative.Allocate(OdbcNative.SQL_HANDLE_DBC, m_Environment);
            try
            {
                // SQL_DRIVER_NOPROMPT
                OdbcNative.Check(OdbcNative.SQLDriverConnectW(m_Connection, IntPtr.Zero, m_ConnectionString, OdbcNative.SQL_NTS, IntPtr.Zero, 0, IntPtr.Zero, 0),
                    OdbcNative.SQL_HANDLE_DBC, m_Connection);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        // Only the "Tables" collection of the connection's database, with its TABLE_NAME column
        public DataTable GetSchema(string CollectionName)
        {
            if (CollectionName != "Tables") throw new NotSupportedException(CollectionName);
            // The table has a single TABLE_NAME column, unlike System.Data's OdbcConnection, whose
            // Tables collection also carries TABLE_CAT, TABLE_SCHEM, TABLE_TYPE and REMARKS
            // columns.
            var tables = new DataTable(CollectionName);
            tables.Columns.Add("TABLE_NAME");
            var catalog = new StringBuilder(256);
            int catalogLength;
            OdbcNative.Check(OdbcNative.SQLGetConnectAttrW(m_Connection, OdbcNative.SQL_ATTR_CURRENT_CATALOG, catalog, catalog.Capacity * 2, out catalogLength),
                OdbcNative.SQL_HANDLE_DBC, m_Connection);
            var statement = OdbcNative.Allocate(OdbcNative.SQL_HANDLE_STMT, m_Connection);
            try
            {
                OdbcNative.Check(OdbcNative.SQLTablesW(statement, catalog.ToString(), OdbcNative.SQL_NTS, null, 0, null, 0, "TABLE", OdbcNative.SQL_NTS),
                    OdbcNative.SQL_HANDLE_STMT, statement);
                var buffer = new byte[1024];
                IntPtr length;
                while (OdbcNative.Succeeded(OdbcNative.SQLFetch(statement)))
                {
                    OdbcNative.Check(OdbcNative.SQLGetData(statement, 3, OdbcNative.SQL_C_WCHAR, buffer, (IntPtr)buffer.Length, out length), OdbcNative.SQL_HANDLE_STMT, statement);
                    tables.Rows.Add(Encoding.Unicode.GetString(buffer, 0, Math.Max(0, (int)length)));
                }
            }
            finally
            {
                OdbcNative.SQLFreeHandle(OdbcNative.SQL_HANDLE_STMT, statement);
            }
            return tables;
        }

        public void Dispose()
        {
            if (m_Connection != IntPtr.Zero)
            {
                OdbcNative.SQLDisconnect(m_Connection);
                OdbcNative.SQLFreeHandle(OdbcNative.SQL_HANDLE_DBC, m_Connection);
                m_Connection = IntPtr.Zero;
            }
            if (m_Environment != IntPtr.Zero)
            {
                OdbcNative.SQLFreeHandle(OdbcNative.SQL_HANDLE_ENV, m_Environment);
                m_Environment = IntPtr.Zero;
            }
        }
    }

    public sealed class OdbcCommand : IDisposable
    {
        private readonly string m_CommandText;
        private readonly OdbcConnection m_Connection;

        public OdbcCommand(string CommandText, OdbcConnection Connection)
        {
            m_CommandText = CommandText;
            m_Connection = Connection;
        }

        public OdbcParameterCollection Parameters { get; } = new OdbcParameterCollection();

        private IntPtr Execute()
        {
            var statement = OdbcNative.Allocate(OdbcNative.SQL_HANDLE_STMT, m_Connection.m_Connection);
            var values = new List<IntPtr>();
            try
            {
                // each value is bound as null-terminated UTF-16 text to the ? marker of its position
                foreach (object Value in Parameters)
                {
                    // Every value goes to the driver as text from Convert.ToString, so a null or
                    // DBNull value is sent as an empty string rather than SQL NULL, unlike
                    // System.Data's OdbcParameter, which takes its ODBC type from the value and
                    // sends DBNull as NULL.
                    var text = Convert.ToString(Value);
                    values.Add(Marshal.StringToHGlobalUni(text));
                    OdbcNative.Check(OdbcNative.SQLBindParameter(statement, (ushort)values.Count, OdbcNative.SQL_PARAM_INPUT, OdbcNative.SQL_C_WCHAR, OdbcNative.SQL_WVARCHAR,
                        (IntPtr)Math.Max(1, text.Length), 0, values[values.Count - 1], IntPtr.Zero, IntPtr.Zero), OdbcNative.SQL_HANDLE_STMT, statement);
                }
                OdbcNative.Check(OdbcNative.SQLExecDirectW(statement, m_CommandText, OdbcNative.SQL_NTS), OdbcNative.SQL_HANDLE_STMT, statement);
            }
            catch
            {
                OdbcNative.SQLFreeHandle(OdbcNative.SQL_HANDLE_STMT, statement);
                throw;
            }
            finally
            {
                foreach (var value in values)
                    Marshal.FreeHGlobal(value);
            }
            return statement;
        }

        /// <summary>
        /// Returns nothing, whereas System.Data's OdbcCommand.ExecuteNonQuery returns the number of
        /// rows affected.
        /// </summary>
        public void ExecuteNonQuery()
        {
            OdbcNative.SQLFreeHandle(OdbcNative.SQL_HANDLE_STMT, Execute());
        }

        public OdbcDataReader ExecuteReader()
        {
            return new OdbcDataReader(Execute());
        }

        // Each execution frees its own statement handle, so the command holds nothing to free
        public void Dispose()
        {
        }
    }

    // The values of a command's ? markers, in order
    public sealed class OdbcParameterCollection : List<object>
    {
        /// <summary>
        /// Returns nothing, whereas System.Data's AddWithValue returns the OdbcParameter it
        /// creates.
        /// </summary>
        public void AddWithValue(string ParameterName, object Value)
        {
            Add(Value);
        }
    }

    public sealed class OdbcDataReader
    {
        private IntPtr m_Statement;

        internal OdbcDataReader(IntPtr Statement)
        {
            m_Statement = Statement;
            HasRows = OdbcNative.Succeeded(OdbcNative.SQLFetch(Statement));
        }

        public bool HasRows { get; private set; }

        public void Close()
        {
            if (m_Statement != IntPtr.Zero)
            {
                OdbcNative.SQLFreeHandle(OdbcNative.SQL_HANDLE_STMT, m_Statement);
                m_Statement = IntPtr.Zero;
            }
        }
    }

    public sealed class OdbcException : DbException
    {
        internal OdbcException(string Message)
            : base(Message)
        {
        }
    }
}
