/*
 * Each run of StartProcessingAsync goes through a series of gates. It stops early when the
 * database is unreachable, when the stored state says paused, or when no Infor URL is set,
 * recording each outcome in IServicesState. Past these gates, it reprocesses the catalog schema
 * only when the Data Lake reports changes since the last successful check. It then loads the
 * active tables in parallel, each on its own cloned context and transaction, and stores one
 * SyncInformation per table.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using jalmevio.BusinessLayer;
using jalmevio.Data.Database;
using Microsoft.Extensions.Logging;

namespace jalmevio.Data;

/// <summary>
/// Copies the active tables from the Data Lake into the SQL database.
/// </summary>
public class DataLakeService : IDataLakeService
{
	/// <summary>
	/// This field is static, so it persists across service instances. It moves only after
	/// ProcessSchema succeeds, so a failed schema run is retried on the next run.
	/// </summary>
	private static DateTime _LastSchemaCheck = DateTime.MinValue;

	private readonly ILogger<DataLakeService> _Logger;
	private readonly IDataContext _DataContext;
	private readonly IDataLakeClient _DataLakeClient;
	private readonly IServicesState _ServicesState;

	public DataLakeService(ILogger<DataLakeService> logger, IDataContext dataContext, IDataLakeClient dataLakeClient, IServicesState servicesState)
	{
		_Logger = logger;
		_DataContext = dataContext;
		_DataLakeClient = dataLakeClient;
		_ServicesState = servicesState;
	}

	public async Task SetServiceState(bool paused, bool save)
	{
		_ServicesState.IsServicePaused = paused;
		if (save)
			await _DataContext.SavePausedState(paused);
	}

	public async Task StartProcessingAsync(CancellationToken token)
	{
		_ServicesState.IsDatabaseConnected = await _DataContext.IsConnectable();
		if (!_ServicesState.IsDatabaseConnected)
			return;

		// This runs only while DatabaseLogger has no context yet. The logger gets its own clone,
		// so logging never shares this run's context.
		if (DatabaseLogger.DataContext == null)
		{
			var loggingContext = _DataContext.Clone();
			DatabaseLogger.LogLevel = await loggingContext.GetLogLevelAsync();
			DatabaseLogger.DataContext = loggingContext;
		}

		// The stored pause state overrides the in-memory value on every run.
		_ServicesState.IsServicePaused = await _DataContext.GetPausedState();
		if (_ServicesState.IsServicePaused)
			return;

		var settings = await _DataContext.GetSettings();
		_ServicesState.IsDataLakeConfigured = !string.IsNullOrWhiteSpace(settings.SettingsInfor.InforUrl);
		if (!_ServicesState.IsDataLakeConfigured)
			return;

		_DataLakeClient.Init(settings);
		// The time is taken before the check, so changes made during processing are reported again
		// on the next run.
		var checkedAt = DateTime.UtcNow;
		try
		{
			if (await _DataLakeClient.HasChanges(_LastSchemaCheck))
			{
				await ProcessSchema(token);
				_LastSchemaCheck = checkedAt;
			}
		}
		catch (Exception ex)
		{
			_Logger.LogError(ex, "The Data Catalog could not be processed");
		}

		var tables = (await _DataContext.GetDataTables()).Where(t => t.ActivateTabledata || t.ActivateAuditdata);
		// A stored maximum of 0 or less still gives one table at a time.
		var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, await _DataContext.GetMaxParallel()), CancellationToken = token };
		await Parallel.ForEachAsync(tables, options, async (table, ct) => await LoadTable(table, ct));
	}

	private async Task LoadTable(DataTable table, CancellationToken token)
	{
		// The previous result supplies LastSyncAt and ErrorCount, so a failed run keeps the last
		// successful sync time.
		var previous = _ServicesState.SyncInformation.GetValueOrDefault(table.Name);
		var info = new SyncInformation { TableName = table.Name, LastSyncAt = previous?.LastSyncAt ?? DateTime.MinValue };
		// Each table gets its own clone, so the parallel loads never share one transaction.
		using var context = _DataContext.Clone();
		try
		{
			if (!await context.BeginTransaction(table))
				throw new Exception($"The SQL tables of {table.Name} are not prepared");

			int count = 0;
			var ids = await _DataLakeClient.LoadData(table, async line => { await context.AddData(line); count++; }, context.SaveDataTable, token);
			await context.CommitTransaction();

			if (table.DeleteDataLakeFiles)
			{
				// With 0 days, each document ID this run loaded is deleted at once; otherwise a
				// single call with no document ID is made.
				if (table.DeleteDataLakeFilesAfterDays == 0)
					foreach (var id in ids)
						await _DataLakeClient.DeleteData(table, id);
				else
					await _DataLakeClient.DeleteData(table, "");
			}

			info.LastSyncCount = count;
			info.LastSyncAt = DateTime.UtcNow;
		}
		catch (Exception ex)
		{
			_Logger.LogError(ex, "Loading {Table} failed", table.Name);
			await context.RollbackTransaction();
			// Consecutive failures add up, for example 2 becomes 3. A success builds its info
			// without carrying ErrorCount forward.
			info.ErrorCount = (previous?.ErrorCount ?? 0) + 1;
			info.LastSyncErrorMessage = ex.Message;
		}
		_ServicesState.SetSyncInformation(info);
	}

	public async Task ProcessSchema(CancellationToken token)
	{
		_DataLakeClient.Init(await _DataContext.GetSettings());
		foreach (var table in (await _DataContext.GetDataTables()).Where(t => t.ActivateTabledata || t.ActivateAuditdata))
		{
			token.ThrowIfCancellationRequested();
			// The ! assumes that LoadSchema finds every active table; cancellation is checked
			// between tables.
			await _DataContext.Process(table, (await _DataLakeClient.LoadSchema(table.Name))!);
		}
	}

	public async Task DeleteDataLakeFiles(DataTable table)
	{
		_DataLakeClient.Init(await _DataContext.GetSettings());
		// force: true is passed here, unlike the call in LoadTable.
		await _DataLakeClient.DeleteData(table, "", force: true);
	}
}
