/*
 * Destinations a log can go to; the value 3 is left unassigned.
 */
namespace AutoMate.Logging
{
	public enum LogTargetType
	{
		Undefined = 0,
		File = 1,
		Event_Log = 2,
		Debug_Console = 4,
		Database = 5
	}
}
