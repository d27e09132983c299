/*
 * Mutable record of one table's sync count, time and error text; defaults are zero, empty strings
 * and DateTime.MinValue, not null.
 */
using System;

namespace jalmevio.Data.Database;

public class SyncInformation
{
	public string TableName { get; set; } = string.Empty;
	public int LastSyncCount { get; set; } = 0;
	public DateTime LastSyncAt { get; set; } = DateTime.MinValue;
	public int ErrorCount { get; set; } = 0;
	public string LastSyncErrorMessage { get; set; } = string.Empty;
}
