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
            Assert.Equal(new byte[] { 0xFF, 0xFE }, new[] { bytes[0], bytes[1] });
            var lines = File.ReadAllLines(path, Encoding.Unicode);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z," + Environment.MachineName + ",first$", lines[0]);
            Assert.EndsWith("," + Environment.MachineName + ",\"second, with comma\"", lines[1]);
        }
    }
}
