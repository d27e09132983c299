/*
 * Declares the loader's operations: pausing, one processing run, schema processing, and forced
 * deletion of lake files.
 */
using System.Threading;
using System.Threading.Tasks;

namespace jalmevio.Data;

public interface IDataLakeService
{
	Task SetServiceState(bool paused, bool save);
	Task StartProcessingAsync(CancellationToken token);
	Task ProcessSchema(CancellationToken token);
	Task DeleteDataLakeFiles(DataTable table);
}
