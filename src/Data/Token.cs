using System;

namespace jalmevio.Data;

public class Token
{
    /// <summary>
    /// The lifetime is counted from construction, not from when the server issued the token.
    /// </summary>
    public Token()
	{
		_Created = DateTime.UtcNow;
	}

	public string access_token { get; set; } = null!;
	public string token_type { get; set; } = null!;
	public int expires_in { get; set; }

	private readonly DateTime _Created;

	/// <summary>
	/// Gibt zurück, ob die Gültigkeit des Token abgelaufen ist oder nicht.
	/// Hält zurück auf die letzten fünf Sekunden
	/// </summary>
	public bool IsExpired => DateTime.UtcNow >= _Created.AddSeconds(expires_in - 5);

	/// <summary>
	/// Exact, case-sensitive match, so "bearer" gives false.
	/// </summary>
	public bool IsBearer => token_type == "Bearer";

}
