/*
 * A log record with creation time, module, severity and message, as passed to IDataContext.Log.
 */
using System;

namespace jalmevio.Data;

public class LoggingEntity
{
	public DateTime Created { get; set; }
	public string Module { get; set; } = string.Empty;
	public string Severity { get; set; } = string.Empty;
	public string Message { get; set; } = string.Empty;
}
