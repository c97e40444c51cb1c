/*
 * Builds CSV fields and cleans ODBC connection strings. EscapeStringForCSV quotes a value only
 * when it holds a comma, quote or line break. EscapeAndAddValue puts a comma before each field it
 * appends.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AutoMate.Utilities.v11
{
    public static class StringUtilities
    {
        private static readonly char[] CSVSpecialCharacters = new char[] { ',', '"', '\r', '\n' };

        public static string EscapeStringForCSV(string Value)
        {
            // Null becomes an empty field.
            if (Value == null) return string.Empty;
            if (Value.IndexOfAny(CSVSpecialCharacters) < 0) return Value;
            // Embedded quotes are doubled before wrapping, so a"b becomes "a""b".
            return "\"" + Value.Replace("\"", "\"\"") + "\"";
        }

        public static void EscapeAndAddValue(StringBuilder Builder, string Value)
        {
            Builder.Append(',').Append(EscapeStringForCSV(Value));
        }

        /// <summary>
        /// Removes the OLE DB-only Provider entry and empty entries from a connection string.
        /// IsDefaultDsn tells whether the string names neither a DSN nor a DRIVER.
        /// </summary>
        public static string PurifyOdbcConnectionString(string ConnectionString, out bool IsDefaultDsn)
        {
            var entries = new List<string>();
            IsDefaultDsn = true;
            foreach (var entry in (ConnectionString ?? string.Empty).Split(';'))
            {
                // Only the text before the first '=' counts as the key, and the whole trimmed
                // entry is kept.
                var key = entry.Split('=')[0].Trim();
                if (key.Length == 0 || key.Equals("Provider", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.Equals("DSN", StringComparison.OrdinalIgnoreCase) || key.Equals("DRIVER", StringComparison.OrdinalIgnoreCase))
                    IsDefaultDsn = false;
                entries.Add(entry.Trim());
            }
            // Example: "Provider=MSDASQL; DSN=Sales;" gives "DSN=Sales" with IsDefaultDsn false,
            // because the Provider entry and the empty tail are dropped.
            return string.Join(";", entries);
        }
    }
}
