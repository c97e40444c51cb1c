/*
 * Marks an entry as an audit event without adding fields; the base constructor stamps the time,
 * machine and Info severity.
 */
namespace AutoMate.Logging.Entry
{
    public class AuditEventEntry : EventEntry
    {
        public AuditEventEntry()
        {
        }
    }
}
