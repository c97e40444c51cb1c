/*
 * Severity levels for log entries; by number Debug comes after Error, not before Info.
 */
namespace AutoMate.Logging
{
	public enum EntrySeverity
	{
		Info = 0,
		Warning = 1,
		Error = 2,
		Debug = 3
	}
}
