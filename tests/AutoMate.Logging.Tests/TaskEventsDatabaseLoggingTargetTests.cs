/*
 * Checks that a task-events database target creates its tables in an empty MariaDB database on its
 * first write and stores step events, warnings and extended messages in the right tables. It also
 * checks that every column named in each adapter's insert statements appears in that adapter's
 * table definition. The TestDatabase helper creates a uniquely named database in its constructor
 * and gives the target a connection string for it. It reads rows back by running the mysql
 * command-line client in batch mode, so each row comes back as one tab-separated line, and it
 * drops the database on dispose.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AutoMate.Logging.Entry;
using AutoMate.Logging.Targets;
using Xunit;

namespace AutoMate.Logging.Tests
{
    public class TaskEventsDatabaseLoggingTargetTests
    {
        // A fresh MariaDB database on the server that AUTOMATE_LOGGING_TEST_ODBC names (by default the local one
        // that .ci/run starts), read back with the mysql client
        private sealed class TestDatabase : IDisposable
        {
            /// <summary>
            /// Passing true selects ODBC parsing rules, so the braced DRIVER value is read
            /// correctly; the SERVER, UID, PWD and PORT lookups below are case-insensitive.
            /// </summary>
            private readonly DbConnectionStringBuilder m_Settings = new DbConnectionStringBuilder(true);
            /// <summary>
            /// The "N" format gives 32 hex digits with no hyphens, so the name is a valid unquoted
            /// identifier that differs on each run.
            /// </summary>
            private readonly string m_Name = "automate_test_" + Guid.NewGuid().ToString("N");

            public TestDatabase()
            {
                m_Settings.ConnectionString = Environment.GetEnvironmentVariable("AUTOMATE_LOGGING_TEST_ODBC")
                    ?? "DRIVER={MariaDB Unicode};SERVER=localhost;UID=automate;PWD=automate";
                // A null database formats as nothing in the client arguments, so CREATE runs with
                // no default database selected.
                Query(null, "CREATE DATABASE " + m_Name);
            }

            public string ConnectionString
            {
                // Only the target's string gets DATABASE; m_Settings keeps none, so the CREATE and
                // DROP calls still connect without selecting a database.
                get { return m_Settings.ConnectionString + ";DATABASE=" + m_Name; }
            }

            public string[] Query(string Sql)
            {
                return Query(m_Name, Sql);
            }

            private string[] Query(string Database, string Sql)
            {
                // --batch gives tab-separated rows and --skip-column-names drops the header. The
                // password must be attached to -p, and double quotes in the SQL are
                // backslash-escaped so the -e argument stays one argument.
                var arguments = string.Format("--batch --skip-column-names -h \"{0}\" -u \"{1}\" \"-p{2}\" {3} -e \"{4}\"",
                    m_Settings["SERVER"], m_Settings["UID"], m_Settings["PWD"], Database, Sql.Replace("\"", "\\\""));
                // Without PORT the client uses its default port.
                if (m_Settings.ContainsKey("PORT")) arguments = "-P " + m_Settings["PORT"] + " " + arguments;
                using (var mysql = Process.Start(new ProcessStartInfo("mysql", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    var output = mysql.StandardOutput.ReadToEnd();
                    var error = mysql.StandardError.ReadToEnd();
                    mysql.WaitForExit();
                    // A failed client run fails the test, with the client's error output as the
                    // message.
                    Assert.True(mysql.ExitCode == 0, error);
                    // RemoveEmptyEntries drops the empty piece after the final newline, so a query
                    // with no rows yields an empty array.
                    return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            public void Dispose()
            {
                // The using block in the test calls this even after a failed assertion, so the
                // database is dropped either way.
                Query(null, "DROP DATABASE " + m_Name);
            }
        }

        // A target whose session can lose the adapter's setup queries, as a reconnect does
        private sealed class ReconnectingTarget : TaskEventsDatabaseLoggingTarget
        {
            /// <summary>
            /// The server type is passed as Unknown, and the test expects MySql afterwards, so the
            /// base class works it out from the connection.
            /// </summary>
            public ReconnectingTarget(string ConnectionString)
                : base(DatabaseServerType.Unknown, ConnectionString)
            {
            }

            public void ResetSession()
            {
                // The writes after this call show that inserts no longer depend on the mode the
                // adapter set when it connected.
                ExecuteNonQuery("SET SESSION sql_mode=DEFAULT");
            }
        }

        /// <summary>
        /// Only the type and message vary, so every row can be matched on run-1, step-1 and step 4.
        /// </summary>
        private static TaskEventEntry StepEvent(TaskEventEntry.TaskLogEventType EventType, string Message)
        {
            return new TaskEventEntry { EventType = EventType, Message = Message, TaskName = "Task", TaskId = "task-1", InstanceId = "run-1", StepInstanceId = "step-1", StepNumber = 4 };
        }

        [Fact]
        public void TaskEventsLandInAFreshMariaDbDatabase()
        {
            using (var database = new TestDatabase())
            {
                var target = new ReconnectingTarget(database.ConnectionString);
                Assert.Equal(DatabaseLoggingTarget.DatabaseServerType.MySql, target.ServerType);
                Assert.Empty(database.Query("SHOW TABLES"));

                var engine = new LoggingEngine(target);
                engine.Write(StepEvent(TaskEventEntry.TaskLogEventType.StepStart, "start"));
                // The first write alone created all four tables, listed here in alphabetical
                // order.
                Assert.Equal(new[] { "amevents", "amtasks", "stepmessages", "tasksexecevents" }, database.Query("SHOW TABLES"));
                engine.Write(StepEvent(TaskEventEntry.TaskLogEventType.StepEndFail, "failed"));
                var info = StepEvent(TaskEventEntry.TaskLogEventType.StepInfo, "it's a warning");
                info.Severity = EntrySeverity.Warning;
                engine.Write(info);
                // text keeps its quotes and backslashes whatever the session's sql_mode, and dates the Gregorian calendar whatever the culture
                target.ResetSession();
                var culture = CultureInfo.CurrentCulture;
                // Thai culture uses the Buddhist calendar, which is 543 years ahead, so a
                // culture-formatted date would land in the wrong year.
                CultureInfo.CurrentCulture = new CultureInfo("th-TH");
                try
                {
                    engine.Write(StepEvent(TaskEventEntry.TaskLogEventType.StepInfoExtended, @"copied to 'C:\Temp\', done"));
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }
                // Rows are read back only after Shutdown.
                engine.Shutdown();

                // Only StepStart and StepEndFail reach this table: StepStart is stored as code 162
                // with result 0, and StepEndFail as 163 with result 1.
                Assert.Equal(new[] { "162\t4\t0\trun-1\tstep-1", "163\t4\t1\trun-1\tstep-1" },
                    database.Query("SELECT eventcode, stepnumber, resultcode, runningtaskid, runningstepid FROM tasksexecevents ORDER BY eventid"));
                // The warning is stored as one amevents row with eventtype 2, linked to its
                // amtasks row through refevent.
                Assert.Equal(new[] { "1000\t2\tit's a warning\tTask\ttask-1\trun-1\t4" },
                    database.Query("SELECT e.eventcode, e.eventtype, e.resulttext, t.taskname, t.taskid, t.runningtaskid, t.stepnumber FROM amevents e JOIN amtasks t ON t.refevent = e.eventid"));
                // The doubled backslashes come from the mysql client's batch output escaping; the
                // stored text has single ones. The date is compared with the warning entry's date.
                Assert.Equal(new[] { @"copied to 'C:\\Temp\\', done" + "\tstep-1\trun-1\t" + info.EntryDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                    database.Query("SELECT message, runningstepid, runningtaskid, DATE(eventdatetime) FROM stepmessages"));
            }
        }

        [Fact]
        public void EveryInsertedColumnIsDefinedByEachAdapter()
        {
            var adapters = new AutoMateDatabaseLoggingAdapter[] { new AutoMateDatabaseLoggingAdapterMySql(), new AutoMateDatabaseLoggingAdapterSqlServer(), new AutoMateDatabaseLoggingAdapterOracle() };
            foreach (var adapter in adapters)
            {
                foreach (TaskEventEntry.TaskLogEventType eventType in Enum.GetValues(typeof(TaskEventEntry.TaskLogEventType)))
                {
                    // A null result means the adapter inserts nothing for that event type.
                    foreach (var insert in adapter.GetInsertQueryString(StepEvent(eventType, "message")) ?? new (string QueryString, string[] Parameters)[0])
                    {
                        // Each ? placeholder needs exactly one parameter.
                        Assert.Equal(insert.QueryString.Count(character => character == '?'), insert.Parameters.Length);
                        var match = Regex.Match(insert.QueryString, @"^INSERT INTO (\w+) \(([^)]*)\)");
                        // Single fails the test when the table name maps to no key or to more than
                        // one.
                        var table = adapter.TableNames.Single(name => name.Value == match.Groups[1].Value).Key;
                        var definition = string.Join(" ", adapter.TableDefinitions[table]);
                        foreach (var column in match.Groups[2].Value.Split(',').Select(column => column.Trim()))
                        {
                            // This is a text match: a whole word, ignoring case, anywhere in the
                            // joined definition.
                            Assert.True(Regex.IsMatch(definition, @"\b" + column + @"\b", RegexOptions.IgnoreCase), adapter.GetType().Name + ": " + table + "." + column);
                        }
                    }
                }
            }
        }
    }
}
