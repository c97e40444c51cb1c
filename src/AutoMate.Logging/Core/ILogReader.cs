/*
 * Declares the two log queries: filtered events from a log file, and history for each task run.
 */
namespace AutoMate.Logging.Core
{
    using Messages.WCF.AMTS;

    interface ILogReader
    {
        GetEventsResponseMessage FetchLogs(GetEventsRequestMessage request, string logFile);
        GetTaskHistoryEventsResponseMessage FetchTaskHistory(GetTaskHistoryEventsRequestMessage request, string logFile);
    }
}
