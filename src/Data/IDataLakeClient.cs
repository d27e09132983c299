/*
 * Declares the Data Lake client. DataLakeService calls Init with the settings before checking for
 * changes, loading schemas, streaming data line by line, or deleting documents.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace jalmevio.Data;

public interface IDataLakeClient
{
	void Init(Settings settings);
	Task<string[]> GetAvailabeSchemas(Settings settings);
	Task<bool> HasChanges(DateTime since);
	Task<datacatalogObject?> LoadSchema(string tablename);
	Task<string[]> LoadData(DataTable table, Func<string, Task> lineaction, Func<DataTable, Task> save, CancellationToken token);
	Task DeleteData(DataTable table, string id, bool force = false);
}
