/*
 * Checks that DebugConsoleLoggingTarget writes each entry's ToString text as one line to the Debug
 * trace listeners.
 */
using System.Diagnostics;
using System.IO;
using AutoMate.Logging.Entry;
using AutoMate.Logging.Targets;
using Xunit;

namespace AutoMate.Logging.Tests
{
    public class DebugConsoleLoggingTargetTests
    {
        [Fact]
        public void EntriesGoToTheDebugListeners()
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            Debug.Listeners.Add(listener);
            try
            {
                var entry = new EventEntry("to the console", EntrySeverity.Warning);
                var engine = new LoggingEngine(new DebugConsoleLoggingTarget());
                engine.Write(entry);
                engine.Shutdown();
                // Shutdown lets the engine deliver the entry, and Flush empties the listener's
                // writer before its text is read.
                listener.Flush();
                Assert.Equal(entry.ToString() + output.NewLine, output.ToString());
            }
            finally
            {
                // Debug.Listeners is shared by the whole process, so the listener is removed even
                // when an assertion fails.
                Debug.Listeners.Remove(listener);
            }
        }
    }
}
