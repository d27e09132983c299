/*
 * A named string setting with a creation time and an optional modification time.
 */
using System;

namespace jalmevio.Data;

public class SettingEntity
{
	public string Name { get; set; } = string.Empty;
	public string Value { get; set; } = string.Empty;
	public DateTime Created { get; set; }
	public DateTime? Modified { get; set; }
}
