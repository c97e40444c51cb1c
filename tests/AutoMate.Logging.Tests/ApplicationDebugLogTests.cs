/*
 * Checks ApplicationDebugLog: a registered log gets each entry as one UTF-16 CSV line made of an
 * ISO UTC timestamp with milliseconds, the machine name and the message, and a named log is looked
 * up without regard to case.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace AutoMate.Logging.Tests
{
    public class ApplicationDebugLogTests
    {
        [Fact]
        public void RegisteredDebugLogWritesOneCSVLinePerEntry()
        {
            var path = Path.Combine(TestFolder.Create(), "debug.log");
            ApplicationDebugLog.RegisterDebugLog(path);
            ApplicationDebugLog.Write("first");
            ApplicationDebugLog.Write("second, with comma", EntrySeverity.Warning);

            var bytes = File.ReadAllBytes(path);
            // FF FE is the UTF-16 little-endian byte order mark, which is why the lines are read
            // back with Encoding.Unicode.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, new[] { bytes[0], bytes[1] });
            var lines = File.ReadAllLines(path, Encoding.Unicode);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z," + Environment.MachineName + ",first$", lines[0]);
            // A message that holds a comma is wrapped in quotes, so it stays one CSV field.
            Assert.EndsWith("," + Environment.MachineName + ",\"second, with comma\"", lines[1]);
        }

        [Fact]
        public void NamedLogsKeepTheirFirstFileAndIgnoreCase()
        {
            var folder = TestFolder.Create();
            var first = Path.Combine(folder, "named.log");
            var second = Path.Combine(folder, "again.log");
            ApplicationDebugLog.RegisterDebugLog("Named", first);
            ApplicationDebugLog.RegisterDebugLog("NAMED", second);
            ApplicationDebugLog.Write("to named", EntrySeverity.Info, "named");
            ApplicationDebugLog.Write("to nobody", EntrySeverity.Info, "NeverRegistered");

            Assert.EndsWith(",to named", Assert.Single(File.ReadAllLines(first, Encoding.Unicode)));
            // Only the first file exists, so neither the second registration under NAMED nor the
            // write to an unregistered name created a file.
            Assert.Equal(new[] { first }, Directory.GetFiles(folder));
        }
    }
}
