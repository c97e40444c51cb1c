/*
 * Sends each entry's ToString text to the debugger output instead of a file, with caching off. It
 * gives the CSV base an empty file name and no archiver, and overrides Write so the base's Write
 * is not used.
 */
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
            LogType = LogTargetType.Debug_Console;
            CacheMetric = CacheMetricType.None;
        }

        public override void Write(EventEntry theEntry)
        {
            System.Diagnostics.Debug.WriteLine(theEntry.ToString().TrimEnd());
        }
    }
}
