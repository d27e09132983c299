/*
 * Declares the database access the loader uses. It covers connection and setup, stored settings,
 * keys, pause state and logging, the table list and schema processing, and one transaction per
 * context for bulk loading.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using jalmevio.Controller;
using Microsoft.Extensions.Logging;

namespace jalmevio.Data;

public interface IDataContext : IDisposable
{
	bool IsConfigured { get; }
	string ConnectionString { get; }

	IDataContext Clone();
	Task<bool> IsConnectable();
	Task<bool> TryConnect(enmDBType type, string connectionstring);
	Task Prepare(enmDBType type, string connectionstring);

	Task<Settings> GetSettings();
	Task SaveSettings(Settings settings);
	Task<(string privateKey, string publicKey)> GetKeys();
	Task SetKeys(string privateKey, string publicKey);
	Task SavePausedState(bool paused);
	Task<bool> GetPausedState();
	Task<int> GetMaxParallel();
	Task<LogLevel> GetLogLevelAsync();
	Task Log(LoggingEntity logging);

	Task<DataTable[]> GetDataTables();
	Task SaveDataTables(DataTable[] dataTables);
	Task SaveDataTable(DataTable dataTable);
	Task DropDataTable(DataTable dataTable);
	Task<TableEntity?> GetTableEntity(string tablename, bool archive);
	Task Process(DataTable table, datacatalogObject data);

	/// <summary>
	/// DataLakeService calls, on a Clone per table: BeginTransaction; then AddData once per line;
	/// then CommitTransaction, or RollbackTransaction after any failure. A false result from
	/// BeginTransaction is treated as unprepared tables.
	/// </summary>
	Task<bool> BeginTransaction(DataTable table);
	Task AddData(string data);
	Task CommitTransaction();
	Task RollbackTransaction();
	Task<List<Dictionary<string, object?>>> ReadData(string tablename, ArchiveDataParameter parameter);
}
