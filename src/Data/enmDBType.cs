/*
 * The database kinds offered in the Settings page's type selector.
 */
namespace jalmevio.Data;

public enum enmDBType
{
	MSSQL,
	MSSQLLite,
}
