using System;
using AutoMate.Logging.Archivers;
using AutoMate.Logging.Entry;

namespace AutoMate.Logging.Targets
{
    public class DebugConsoleLoggingTarget : CSVFileLoggingTarget
    {
        public DebugConsoleLoggingTarget()
            : base(string.Empty, null)
        {
            LogType = AutoMate.Constructs.v11.LogTargetType.Debug_Console;
            CacheMetric = Constructs.v11.CacheMetricType.None;
        }

        public override void Write(EventEntry theEntry)
        {
            System.Diagnostics.Debug.WriteLine(theEntry.ToString().TrimEnd());
        }
    }
}
