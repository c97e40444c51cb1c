namespace AutoMate.Logging.Entry
{
    public class AuditEventEntry : Entry.EventEntry
    {
        public AuditEventEntry()
        {
        }
    }
}
