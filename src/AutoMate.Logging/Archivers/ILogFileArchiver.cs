/*
 * Contract for compressing one log file into a named archive, optionally deleting the source.
 */
using System.Threading.Tasks;

namespace AutoMate.Logging.Archivers
{
	public interface ILogFileArchiver
	{
		Task ArchiveFile(string LogFileToCompress, string CompressedLogFileName,
			bool DeleteLogFileAfterCompress);
	}
}
