/*
 * Checks that the Windows event log target writes entries under its source name, with each
 * severity mapped to an event log entry type. It also checks that an empty source name throws when
 * the target is constructed. The log is Mono's file-based local log, placed in a fresh folder.
 */
using System;
using System.Diagnostics;
using System.Linq;
using AutoMate.Logging.Entry;
using AutoMate.Logging.Targets;
using Xunit;

namespace AutoMate.Logging.Tests
{
    public class WindowsEventLogLoggingTargetTests
    {
        [Fact]
        public void EntriesGoToTheEventLogWithTheirSeverity()
        {
            // Mono's own event log, kept in files under this folder
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + TestFolder.Create());
            // The variable is set before the target is created, so each run writes to a new, empty
            // log folder.
            var engine = new LoggingEngine(new WindowsEventLogLoggingTarget("AutoMate.Logging.Tests"));
            engine.Write(new EventEntry("info", EntrySeverity.Info));
            engine.Write(new EventEntry("warning", EntrySeverity.Warning));
            engine.Write(new EventEntry("error", EntrySeverity.Error));
            engine.Write(new EventEntry("debug", EntrySeverity.Debug));
            engine.Shutdown();

            // The "." machine name means the local machine.
            using (var log = new EventLog(EventLog.LogNameFromSourceName("AutoMate.Logging.Tests", ".")))
            {
                // Only this source's entries are compared.
                var entries = log.Entries.Cast<EventLogEntry>().Where(e => e.Source == "AutoMate.Logging.Tests");
                // Debug has no matching entry type and is written as Information; the entries keep
                // the order they were written in.
                Assert.Equal(new[] { "info:Information", "warning:Warning", "error:Error", "debug:Information" },
                    entries.Select(e => e.Message + ":" + e.EntryType));
            }
        }

        [Fact]
        public void EmptySourceNameIsRefused()
        {
            Assert.Throws<InvalidOperationException>(() => new WindowsEventLogLoggingTarget(string.Empty));
        }
    }
}
