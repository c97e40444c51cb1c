/*
 * A CSV file target for task events. The one-argument constructor uses the base's
 * DefaultLogFileArchiver, and the other takes an archiver explicitly.
 */
namespace AutoMate.Logging.Targets
{
    using AutoMate.Logging.Archivers;
    
    public class TaskEventsCSVFileLoggingTarget : CSVFileLoggingTarget
    {
        public TaskEventsCSVFileLoggingTarget(string FileName, ILogFileArchiver theArchiver) : base(FileName, theArchiver)
        {
        }

        public TaskEventsCSVFileLoggingTarget(string FileName) : this(FileName, DefaultLogFileArchiver)
        {
        }
    }
}
