/*
 * Builds SQL command text for two database drivers, SQL Server (MSSQL) and SQLite (MSSQLLite).
 * Each builder switches on the driver and throws for drivers it does not handle. Identifiers
 * usually pass through MaskTable or MaskColumn, while values, filters, select lists and orderings
 * are inserted as given, so callers must supply them as ready SQL fragments or parameter
 * placeholders. ColumnDefinition combines MaskColumn and DataType, and CreateTableIfNotExists and
 * ModifyTable build their column lists with it.
 */
using jalmevio.Data;
using System;
using System.Linq;

namespace jalmevio.DataLayer
{
    public static class DBStatements
    {

        public static string CheckDatabase(enmDBType driver)
        {
            if (driver == enmDBType.MSSQL) return "SELECT name from sys.databases where name = @p1";
            else throw new ArgumentException("wrong driver");
        }

        /// <summary>
        /// SQLite has no sys.tables, so its variant looks the name up in sqlite_master.
        /// </summary>
        public static string CheckTable(enmDBType driver)
        {
            return driver switch
            {
                enmDBType.MSSQL => "SELECT name from sys.tables where name = @p1",
                enmDBType.MSSQLLite => "SELECT name from sqlite_master where type='table' and name = @p1",
                _ => throw new ArgumentException("wrong driver")
            };
        }


        /// <summary>
        /// create database
        /// </summary>
        public static string CreateDatabase(string database, enmDBType driver)
        {
            // The database gets a collation that is sensitive to case, accent, kana type and
            // width.
            if (driver == enmDBType.MSSQL) return $"CREATE DATABASE [" + database + "] COLLATE Latin1_General_100_CS_AS_KS_WS";
            else throw new ArgumentException("wrong driver");
        }



        /// <summary>
        /// create table if not exists
        /// </summary>
        public static string CreateTableIfNotExists(string tableName, TableEntity.Column[] columndefinitions, enmDBType driver, string[] primarykey = null)
        {
            // Each column becomes a full definition through ColumnDefinition.
            var allDefinitions = string.Join(",", columndefinitions.Select(c => ColumnDefinition(c, driver)));
            // An explicit key list wins; otherwise columns flagged IsPrimaryKey are used. An empty
            // result produces no PRIMARY KEY clause.
            var primaryKey = string.Join(",", (primarykey ?? columndefinitions.Where(c => c.IsPrimaryKey).Select(c => c.Name)).Select(c => MaskColumn(c, driver)));
            return driver switch
            {
                enmDBType.MSSQL => $"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='" + tableName + "' AND xtype='U') " +
                                        $"CREATE TABLE [{tableName}] ({allDefinitions}{(primaryKey == "" ? "" : $", PRIMARY KEY ({primaryKey})")});",
                enmDBType.MSSQLLite => $"CREATE TABLE IF NOT EXISTS {tableName} ({allDefinitions}" +
                                        (columndefinitions.Any(c => c.IsIdentity) || primaryKey == "" ? "" : ", PRIMARY KEY (" + primaryKey + ")") + ")",
                _ => throw new ArgumentException("wrong driver")
            };
        }






        public static string DropTableIfExists(string tablename, enmDBType driver)
        {
            // Both drivers accept the same DROP TABLE IF EXISTS text; only the quoting differs.
            if (driver == enmDBType.MSSQL || driver == enmDBType.MSSQLLite) // MSSQL und SQLite
                return $"DROP TABLE IF EXISTS " + MaskTable(tablename, driver);
            else throw new NotImplementedException($"Database type {driver} not implemented");
        }


        public static string CreateIndex(string tableName, string indexname, string[] columnNames, bool primary, bool unique, enmDBType driver)
        {
            if (primary)
            {
                switch (driver)
                {
                    case enmDBType.MSSQL:
                        // On SQL Server a primary index is added as a named PRIMARY KEY constraint
                        // on the existing table.
                        return $"ALTER TABLE [{tableName}] ADD CONSTRAINT [{indexname}] PRIMARY KEY ({string.Join(",", columnNames.Select(t => "[" + t + "]"))})";
                    case enmDBType.MSSQLLite:
                        // On SQLite a primary request produces the same CREATE INDEX text as the
                        // non-primary branch, and null column names become empty strings.
                        return "CREATE " + (unique ? "UNIQUE " : "") + $"INDEX {indexname} ON {tableName} ({string.Join(",", columnNames.Select(t => t ?? ""))})";
                    default:
                        throw new ArgumentException("wrong driver");
                }
            }
            switch (driver)
            {
                case enmDBType.MSSQL:
                    return "CREATE " + (unique ? "UNIQUE " : "") + $"INDEX [{indexname}] ON [{tableName}] ({string.Join(",", columnNames.Select(t => "[" + t + "]"))})";
                case enmDBType.MSSQLLite:
                    return "CREATE " + (unique ? "UNIQUE " : "") + $"INDEX {indexname} ON {tableName} ({string.Join(",", columnNames.Select(t => t ?? ""))})";
                default:
                    throw new ArgumentException("wrong driver");
            }
        }

        public static string ModifyTable(enmDBType driver, string tableName, TableEntity.Column[] addedColumns, TableEntity.Column[] changedColumns, TableEntity.Column[] removedColumns)
        {
            // Each list becomes one ALTER TABLE per column, joined by semicolons; a non-empty list
            // for any driver other than MSSQL throws NotImplementedException.
            string add = addedColumns == null || addedColumns.Length == 0 ? "" :
                        String.Join(";", addedColumns.Select(c =>
                            driver == enmDBType.MSSQL ?
                                $"Alter Table {MaskTable(tableName, driver)} add {ColumnDefinition(c, driver)}"
                            : throw new NotImplementedException($"Database type {driver} not implemented")));

            string remove = removedColumns == null || removedColumns.Length == 0 ? "" :
                        String.Join(";", removedColumns.Select(c =>
                            driver == enmDBType.MSSQL ?
                                $"Alter Table {MaskTable(tableName, driver)} drop column {MaskColumn(c.Name, driver)}"
                            : throw new NotImplementedException($"Database type {driver} not implemented")));

            string change = changedColumns == null || changedColumns.Length == 0 ? "" :
                        String.Join(";", changedColumns.Select(c =>
                            driver == enmDBType.MSSQL ?
                                $"Alter Table {MaskTable(tableName, driver)} alter column {ColumnDefinition(c, driver)}"
                            : throw new NotImplementedException($"Database type {driver} not implemented")));

            // Empty parts still leave their separators. One added column and nothing else gives
            // "Alter Table [t] add ...;;", and all three lists empty gives ";;" for any driver.
            return string.Join(";", [add, remove, change]);
        }

        public static string MaskTable(string element, enmDBType driver)
        {
            switch (driver)
            {
                case enmDBType.MSSQL:
                    // Closing brackets are doubled so the name cannot end the bracket quote: "a]b"
                    // becomes "[a]]b]". A null name gives "[]".
                    return "[" + element?.Replace("]", "]]") + "]";
                case enmDBType.MSSQLLite:
                    // SQLite table names are wrapped in single quotes, with embedded single quotes
                    // doubled.
                    return "'" + element?.Replace("'", "''") + "'";
                default:
                    throw new ArgumentException("wrong driver");
            }
        }

        public static string MaskColumn(string element, enmDBType driver)
        {
            switch (driver)
            {
                case enmDBType.MSSQL:
                    return "[" + element?.Replace("]", "]]") + "]";
                case enmDBType.MSSQLLite:
                    // SQLite column names use double quotes, with embedded double quotes doubled.
                    return "\"" + element?.Replace("\"", "\"\"") + "\"";
                default:
                    throw new ArgumentException("wrong driver");
            }
        }

        public static string ColumnDefinition(TableEntity.Column column, enmDBType driver)
        {
            return driver switch
            {
                enmDBType.MSSQL => MaskColumn(column.Name, driver) + " " + DataType(column, driver) +
                                        (column.IsNullable ? "" : " NOT NULL") +
                                        (column.IsIdentity ? " identity(1,1)" : ""),
                enmDBType.MSSQLLite => MaskColumn(column.Name, driver) + " " + DataType(column, driver) +
                                        (column.IsNullable ? "" : " NOT NULL") +
                                        (column.IsIdentity ? " PRIMARY KEY AUTOINCREMENT" : ""),
                _ => throw new ArgumentException("wrong driver"),
            };
        }

        public static string DataType(TableEntity.Column column, enmDBType driver)
        {
            switch (driver)
            {
                case enmDBType.MSSQL:
                    switch (column.Type)
                    {
                        case TableEntity.ColumnType.String:
                            // Lengths over 4000 become MAX, but a key column is held at 4000
                            // because nvarchar(max) cannot be an index key. For example, MaxLength
                            // 200 gives nvarchar(200) and 5000 gives nvarchar(MAX).
                            return "nvarchar(" + (column.MaxLength > 4000 ? (column.IsPrimaryKey ? "4000" : "MAX") : column.MaxLength.ToString()) + ") COLLATE Latin1_General_100_CS_AS_KS_WS";
                        case TableEntity.ColumnType.Integer:
                            return "int";
                        case TableEntity.ColumnType.Double:
                            return "float";
                        case TableEntity.ColumnType.DateTime:
                            return "datetime";
                        case TableEntity.ColumnType.Boolean:
                            return "bit";
                        default:
                            throw new ArgumentException("wrong data type");
                    }
                case enmDBType.MSSQLLite:
                    switch (column.Type)
                    {
                        case TableEntity.ColumnType.String:
                            return "text";
                        case TableEntity.ColumnType.Integer:
                            return "integer";
                        case TableEntity.ColumnType.Double:
                            return "real";
                        case TableEntity.ColumnType.DateTime:
                            return "datetime";
                        case TableEntity.ColumnType.Boolean:
                            // SQLite has no boolean type, so booleans are stored as integers.
                            return "integer";
                        default:
                            throw new ArgumentException("wrong data type");
                    }
                default:
                    throw new ArgumentException("wrong driver");
            }
        }
        /// <summary>
        /// Create a select statement
        /// </summary>
        /// <param name="tableName">Name that must be masked</param>
        /// <param name="top">Integer</param>
        /// <param name="select">Command that must not be masked</param>
        /// <param name="filter">Filter that must not be masked</param>
        /// <param name="orderby">Order by that must not be masked</param>
        /// <param name="driver">Database driver</param>
        /// <returns>The query string</returns>
        public static string SelectStatement(string tableName, string top, string select, string filter, string orderby, enmDBType driver)
        {
            switch (driver)
            {
                case enmDBType.MSSQL:
                case enmDBType.MSSQLLite:
                    // The row limit goes in different places: TOP (n) after SELECT for SQL Server,
                    // LIMIT n at the end for SQLite. With table Orders, top "10", select "*" and
                    // filter "Id > 5", SQL Server gets "SELECT TOP (10) * FROM [Orders] WHERE Id >
                    // 5" and SQLite gets "SELECT * FROM 'Orders' WHERE Id > 5 LIMIT 10". A null
                    // filter or orderby omits its keyword.
                    return $"SELECT" + (top == null || driver == enmDBType.MSSQLLite ? "" : $" TOP ({top})")
                        + $" {select} FROM {MaskTable(tableName, driver)}"
                        + (filter == null ? "" : " WHERE ") + filter
                        + (orderby == null ? "" : " ORDER BY ") + orderby
                        + (top == null || driver == enmDBType.MSSQL ? "" : $" LIMIT {top}");
                default:
                    throw new ArgumentException("wrong driver");
            }
        }

        /// <summary>
        /// Create a select statement
        /// </summary>
        /// <param name="tableName">Name that must be masked</param>
        /// <param name="select">Command that must not be masked</param>
        /// <param name="filter">Filter that must not be masked</param>
        /// <param name="driver">Database driver</param>
        /// <returns>The query string</returns>
        public static string SelectStatement(string tableName, string select, string filter, enmDBType driver) => SelectStatement(tableName, null, select, filter, null, driver);

        public static string Insert(string table, string[] columns, string[] values, enmDBType driver)
        {
            switch (driver)
            {
                case enmDBType.MSSQL:
                case enmDBType.MSSQLLite:
                    // Columns and values are paired by position; values are joined verbatim, so
                    // they must already be literals or placeholders.
                    return $"INSERT INTO {MaskTable(table, driver)} ({string.Join(",", columns.Select(c => MaskColumn(c, driver) ?? ""))}) VALUES ({string.Join(",", values)})";
                default:
                    throw new ArgumentException("wrong driver");
            }
        }

        public static string Update(string table, string[] columns, string[] values, string filter, enmDBType driver)
        {
            switch (driver)
            {
                case enmDBType.MSSQL:
                case enmDBType.MSSQLLite:
                    // values[i] is read for each column, so values needs at least as many entries
                    // as columns. A null filter omits WHERE and updates every row.
                    return $"UPDATE {MaskTable(table, driver)} SET {string.Join(", ", columns.Select((c, i) => MaskColumn(c, driver) + " = " + values[i]))}" +
                                    (filter == null ? "" : " WHERE ") + filter;
                default:
                    throw new ArgumentException("wrong driver");
            }
        }

        public static string Delete(string table, string filter, enmDBType driver)
        {
            switch (driver)
            {
                case enmDBType.MSSQL:
                case enmDBType.MSSQLLite:
                    // A null filter omits WHERE and deletes every row of the table.
                    return "DELETE FROM " + MaskTable(table, driver) + (filter == null ? "" : " WHERE ") + filter;
                default:
                    throw new ArgumentException("wrong driver");
            }
        }
    }
}
