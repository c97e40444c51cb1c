/*
 * A CSV file target with no behaviour of its own; both constructors pass straight to
 * CSVFileLoggingTarget, with or without an archiver.
 */
using AutoMate.Logging.Archivers;

namespace AutoMate.Logging.Targets
{
    public class DebugCSVFileLoggingTarget : CSVFileLoggingTarget
    {
        public DebugCSVFileLoggingTarget(string FileName, ILogFileArchiver theArchiver)
            : base(FileName, theArchiver)
        {
        }

        public DebugCSVFileLoggingTarget(string FileName)
            : base(FileName)
        {
        }
    }
}
