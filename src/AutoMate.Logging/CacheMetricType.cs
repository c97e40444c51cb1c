/*
 * Kinds of cache metric, with zero kept for Undefined, separate from None.
 */
namespace AutoMate.Logging
{
	public enum CacheMetricType
	{
		Undefined = 0,
		None = 1,
		NumberOfEntries = 2,
		TimePeriodInSeconds = 3
	}
}
