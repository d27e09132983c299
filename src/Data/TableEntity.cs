using jalmevio.DataLayer;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;

namespace jalmevio.Data
{
    /// <summary>
    /// Target table definition built from a data catalog object. It is stored as JSON in Settings
    /// under its table name, and Process compares that JSON to detect schema changes. The
    /// JsonIgnore lists and the private command fields stay out of it.
    /// </summary>
    public class TableEntity
    {
        public enum ColumnType
        {
            String,
            Integer,
            DateTime,
            Double,
            Boolean,
        }
        public class Column
        {
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;

            public ColumnType Type { get; set; }

            public int MaxLength { get; set; }

            public bool IsIdentity { get; set; }
            public bool IsPrimaryKey { get; set; }

            /// <summary>
            /// Stays nullable unless the column becomes part of the primary key.
            /// </summary>
            public bool IsNullable { get; set; } = true;

            /// <summary>
            /// Keys come from an integer column's enum values. Labels are filled in later, by
            /// position, from the matching "_kw" string column.
            /// </summary>
            public Dictionary<int, string> EnumValues { get; set; } = new Dictionary<int, string>();

            public string Language { get; set; } = string.Empty;

            /// <summary>
            /// Only included columns are created and inserted.
            /// </summary>
            public bool Included { get; set; }
        }

        public static readonly string TablePrefix = "TD_";
        /// <summary>
        /// System columns never become key columns through the required list. The plain table
        /// leaves them out, except username and timestamp when IncludeLastChanged is set.
        /// </summary>
        private static readonly string[] _SystemColumns = new string[] { "sequencenumber", "deleted", "username", "timestamp" };
        private static readonly string[] _SystemIncludesForNormalTable = new string[] { "username", "timestamp" };

        /// <summary>
        /// "Orders" gives "TD_Orders", or "TD_Orders_Archive" for the archive.
        /// </summary>
        public static string GetTableName(string name, bool archive)
        {
            return !archive ? TablePrefix + name : TablePrefix + name + "_Archive";
        }

        public string TableName { get; set; } = string.Empty;

        public bool IsArchive { get; set; } = false;

        public Column[] Columns { get; set; } = Array.Empty<Column>();

        [JsonIgnore]
        public Column[] ColumnsIncluded => Columns.Where(c => c.Included).ToArray();
        /// <summary>
        /// The plain-table statement branches on "deleted", so it needs the value even though the
        /// column is not stored there.
        /// </summary>
        [JsonIgnore]
        public Column[] ColumnsIncludedWithDeleted => Columns.Where(c => c.Included || c.Name == "deleted").ToArray();
        public string[] PrimaryKey { get; set; } = Array.Empty<string>();
        [JsonIgnore]
        public Column[] ColumnsWithOutPKAndExcludes => Columns.Where(c => !PrimaryKey.Contains(c.Name) && !_SystemColumns.Contains(c.Name)).ToArray();

        private System.Data.Common.DbCommand _InsertCommand;
        private readonly Dictionary<string, string> _InsertCommandParameter = new Dictionary<string, string>();

        public TableEntity()
        {

        }

        /// <summary>
        /// With no schema properties the entity has only a name and no columns. DropDataTable
        /// relies on this.
        /// </summary>
        public TableEntity(Data.DataTable settings, datacatalogObject datacatalogObject, bool archive)
        {
            TableName = GetTableName(settings.Name, archive);
            IsArchive = archive;

            if (datacatalogObject?.schema?.properties == null)
                return;

            // These locals shadow the properties, which are assigned only at the end.
            var Columns = new List<Column>();
            var PrimaryKey = new List<string>();
            foreach (var column in datacatalogObject.schema.properties.Keys)
            {
                var property = datacatalogObject.schema.properties[column];

                if (column.EndsWith("_ref_compnr"))
                    continue;

                var description = property.description ?? string.Empty;
                // Types without a case here add no column.
                switch (property.type)
                {
                    case "integer":
                        var c = new Column { Name = column, Type = ColumnType.Integer, Description = description };
                        Columns.Add(c);
                        // Enum values become dictionary keys with empty labels. A duplicate value
                        // throws.
                        if (property.enums != null)
                        {
                            property.enums.ToList().ForEach(e =>
                            {
                                c.EnumValues.Add(e.GetInt32(), string.Empty);
                            });
                        }
                        break;

                    case "string":
                        // check for reference
                        Column? cenum = null;
                        if (column.EndsWith("_kw") || column.Contains("_kw_"))
                        {
                            // "status_kw" and "status_kw_en" both look for "status". The integer
                            // column must come earlier in the properties; otherwise this column
                            // falls through and is stored as a date or a string.
                            cenum = Columns.FirstOrDefault(on => on.Name == column.Substring(0, column.EndsWith("_kw") ? column.Length - 3 : column.LastIndexOf("_kw_")));

                            if (cenum != null)
                            {
                                int i = 0;
                                // Labels are matched to keys by position. Enums [1, 2] on "status"
                                // and ["Open", "Closed"] on "status_kw" give {1: "Open", 2:
                                // "Closed"}. More labels than keys throws.
                                property.enums?.ToList().ForEach(e =>
                                {
                                    cenum.EnumValues[cenum.EnumValues.Keys.ElementAt(i++)] = e.GetString() ?? string.Empty;
                                });
                                break;
                            }
                        }

                        // check for date-time
                        if (property.format == "date-time" || property.format == "date")
                        {
                            Columns.Add(new Column { Name = column, Type = ColumnType.DateTime, Description = description });
                            break;
                        }

                        // normal string
                        Columns.Add(new Column { Name = column, Type = ColumnType.String, MaxLength = property?.maxLength ?? int.MaxValue, Description = description });
                        break;

                    // An object without properties adds no column.
                    case "object":
                        // object multilang
                        if (property.properties == null || property.properties.Keys.Count <= 0)
                            continue;

                        // Each language key becomes its own string column: "text" with "en" and
                        // "de" gives "text_en" and "text_de". Language lets InsertData find the
                        // nested value.
                        foreach (var lang in property.properties.Keys)
                        {
                            var child = property.properties[lang];
                            var childDescription = child.description ?? string.Empty;

                            Columns.Add(new Column
                            {
                                Name = $"{column}_{lang}",
                                Type = ColumnType.String,
                                MaxLength = child?.maxLength ?? 250,
                                Description = $"{description} {childDescription}",
                                Language = lang
                            });
                        }
                        break;

                    case "number":
                        Columns.Add(new Column { Name = column, Type = ColumnType.Double, Description = description });
                        break;

                    case "boolean":
                        Columns.Add(new Column { Name = column, Type = ColumnType.Boolean, Description = description });
                        break;
                }
            }

            foreach (var c in Columns)
            {
                // A true flag means the column is left out. The archive keeps all system columns
                // but drops AuditdataExcludes. The plain table always drops sequencenumber and
                // deleted, and drops username and timestamp unless IncludeLastChanged is set.
                // "_rcmp" columns are always left out.
                bool include =
                    c.Name.EndsWith("_ref_compnr") || c.Name.EndsWith("_rcmp") ||
                    !archive && _SystemColumns.Contains(c.Name) && (!_SystemIncludesForNormalTable.Contains(c.Name) || !settings.IncludeLastChanged) ||
                    archive && settings.AuditdataExcludes.Contains(c.Name);

                if (include)
                    c.Included = false;
                else
                    c.Included = true;
            }

            // IdentifierPaths takes precedence over the required list. Each path loses its first
            // three and last two characters before matching, and a path shorter than five
            // characters throws. Key columns are forced to included and non-nullable, even if they
            // were excluded above.
            if (datacatalogObject.properties?.TryGetValue("IdentifierPaths", out var idpaths) ?? false)
            {
                foreach (var p in idpaths.EnumerateArray())
                {
                    var col = p.GetString();
                    if (col?.Length > 0)
                    {
                        col = col.Substring(3, col.Length - 5);
                        var c = Columns.FirstOrDefault(c => c.Name == col);
                        if (c != null)
                        {
                            PrimaryKey.Add(col);
                            c.IsNullable = false;
                            c.Included = true;
                            c.IsPrimaryKey = true;
                        }
                    }
                }
            }
            else if (datacatalogObject.schema?.required != null)
            {
                foreach (var col in datacatalogObject.schema.required)
                {
                    // System columns are skipped here even when they are required.
                    var c = Columns.FirstOrDefault(c => c.Name == col && !_SystemColumns.Contains(col));
                    if (c != null)
                    {
                        PrimaryKey.Add(col);
                        c.IsNullable = false;
                        c.Included = true;
                        c.IsPrimaryKey = true;
                    }
                }
            }

            var sequence = Columns.FirstOrDefault(c => c.Name == "sequencenumber");
            // In the archive, sequencenumber joins the key so that several versions of one row can
            // be stored.
            if (archive && sequence != null)
            {
                PrimaryKey.Add(sequence.Name);
                sequence.IsNullable = false;
            }

            this.Columns = Columns.ToArray();
            this.PrimaryKey = PrimaryKey.ToArray();
        }

        public string CreateTable(enmDBType dbtype)
        {
            // An empty key is passed as null.
            return DBStatements.CreateTableIfNotExists(TableName, ColumnsIncluded, dbtype, PrimaryKey.Length != 0 ? PrimaryKey : null);
        }

        public string DropTable(enmDBType dbtype)
        {
            return DBStatements.DropTableIfExists(TableName, dbtype);
        }

        public string ModifyTable(enmDBType dbtype, TableEntity orig)
        {
            if (orig == null)
                throw new ArgumentNullException(nameof(orig));

            // Only included columns are compared, by name. alterColumns carries the new
            // definitions of columns whose type, nullability or length changed.
            var additionalColumns = ColumnsIncluded.Where(s => !orig.ColumnsIncluded.Any(d => s.Name == d.Name)).ToArray();
            var dropColumns = orig.ColumnsIncluded.Where(s => !ColumnsIncluded.Any(d => s.Name == d.Name)).ToArray();
            var alterColumns = orig.ColumnsIncluded
                .Join(ColumnsIncluded, d => d.Name, s => s.Name, (s, d) => new { s, d })
                .Where(j => j.s.Type != j.d.Type || j.s.IsNullable != j.d.IsNullable || j.s.MaxLength != j.d.MaxLength).Select(j => j.d).ToArray();

            return DBStatements.ModifyTable(dbtype, TableName, additionalColumns, alterColumns, dropColumns);
        }

        public void CreateInsertCommand(enmDBType dbtype, System.Data.Common.DbConnection dbConnection, System.Data.Common.DbTransaction tx, Data.DataTable table, Microsoft.Extensions.Logging.ILogger logger)
        {
            _InsertCommand = dbConnection.CreateCommand();

            var columndef = new List<string>();

            int i = 0;
            foreach (var column in ColumnsIncludedWithDeleted)
            {
                var parameter = _InsertCommand.CreateParameter();
                parameter.ParameterName = $"@p{i++}";
                parameter.DbType = column.Type switch
                {
                    ColumnType.String => System.Data.DbType.String,
                    ColumnType.Integer => System.Data.DbType.Int32,
                    ColumnType.DateTime => System.Data.DbType.DateTime,
                    ColumnType.Double => System.Data.DbType.Double,
                    ColumnType.Boolean => System.Data.DbType.Boolean,
                    _ => throw new NotImplementedException($"Column type {column.Type} not implemented")
                };
                if (column.Type == ColumnType.String)
                    parameter.Size = column.MaxLength;
                _InsertCommand.Parameters.Add(parameter);
                _InsertCommandParameter.Add(column.Name, parameter.ParameterName);

                // root table command
                // remove deleted column on root table !!
                // all rows get deleted, so no need for this column, so normally no updates > Insert only
                if (IsArchive || column.Name != "deleted")
                    columndef.Add(column.Name);
            }

            _InsertCommand.Transaction = tx;

            // cols and vals drop AuditdataExcludes and serve the archive insert. The full lists
            // serve the plain table.
            string cols = string.Join(",", columndef.Where(c => !table.AuditdataExcludes.Contains(c)).Select(c => DBStatements.MaskColumn(c, dbtype)));
            string vals = string.Join(",", columndef.Where(c => !table.AuditdataExcludes.Contains(c)).Select(c => _InsertCommandParameter[c]! ?? ""));
            string fullcols = string.Join(",", columndef.Select(c => DBStatements.MaskColumn(c, dbtype)));
            string fullvals = string.Join(",", columndef.Select(c => _InsertCommandParameter[c]! ?? ""));
            // sequencenumber is left out of the row match, so every version of a key is found.
            string filter = string.Join(" AND ", PrimaryKey.Where(c => c != "sequencenumber").Select(c => DBStatements.MaskColumn(c, dbtype) + " = " + _InsertCommandParameter[c]));
            string set = string.Join(",", columndef.Select(c => DBStatements.MaskColumn(c, dbtype) + " = " + _InsertCommandParameter[c]));
            string seqset = string.Join(" OR ", columndef.Select(c => DBStatements.MaskColumn(c, dbtype) + " <> " + _InsertCommandParameter[c]));

            string tname = DBStatements.MaskTable(TableName, dbtype);

            switch (dbtype)
            {
                // Archive: the newest stored version at or below the incoming sequencenumber is
                // looked up, and a row whose exact sequencenumber is already stored is skipped.
                // Plain table: a row is deleted when deleted = 1, otherwise it is updated or
                // inserted by key.
                case enmDBType.MSSQL:
                    _InsertCommand.CommandText =
                        IsArchive ?
                            $"declare @seq int;" +
                            $"set @seq = (select top 1 [sequencenumber] from {tname} where {filter} and [sequencenumber] <= {_InsertCommandParameter["sequencenumber"]} order by [sequencenumber] desc);" +
                            $"if @seq = {_InsertCommandParameter["sequencenumber"]} set @seq = -1;" +
                            $"if not @seq is null and @seq <> -1 " +
                            $"  set @seq = case when exists(select 1 from {tname} where {filter} and [sequencenumber] = @seq and ({seqset})) then @seq else -1 end;" +
                            $"if @seq <> -1 or @seq is null Insert into {tname} ({cols}) Values ({vals});"
                        :
                            $"if {_InsertCommandParameter["deleted"]} = 1 " +
                            $"  Delete from {tname} where {filter} " +
                            $"else if exists (select * from {tname} where {filter}) " +
                            $"  Update {tname} set {set} where {filter} " +
                            $"else" +
                            $"  Insert into {tname} ({fullcols}) Values ({fullvals});";
                    break;

                // Archive rows are inserted without checks. The plain table deletes flagged rows
                // and upserts the others with ON CONFLICT.
                case enmDBType.MSSQLLite:
                    _InsertCommand.CommandText =
                        IsArchive ?
                            $"Insert into {tname} ({cols}) Values ({vals});"
                            :
                            $"Delete from {tname} where ({filter}) and {_InsertCommandParameter["deleted"]} = 1;" +
                            $"Insert into {tname} ({fullcols}) select {fullvals} where {_InsertCommandParameter["deleted"]} = 0 " +
                            $"ON CONFLICT DO UPDATE SET {set} where {_InsertCommandParameter["deleted"]} = 0;"
                            ;
                    break;
                default:
                    throw new ArgumentException("Unsupported database type");
            }
            logger.LogDebug(_InsertCommand.CommandText);
        }

        /// <summary>
        /// data holds one JSON object per line. The same parameters are overwritten on every call.
        /// </summary>
        public async Task InsertData(string data)
        {
            if (_InsertCommand == null)
                throw new InvalidOperationException("Insert command not created. Call CreateInsertCommand first.");

            var values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(data);
            if (values == null)
                throw new ArgumentNullException("jsonvalues");

            foreach (var column in ColumnsIncludedWithDeleted)
            {
                string param = _InsertCommandParameter[column.Name];
                // For a language column the JSON name is the base name: "text_en" with Language
                // "en" reads "text".
                string jsn = string.IsNullOrWhiteSpace(column.Language) ? column.Name : column.Name.Substring(0, column.Name.Length - column.Language.Length - 1);

                // A missing value and JSON null both become DBNull.
                if (!values.ContainsKey(jsn) || values[jsn].ValueKind == System.Text.Json.JsonValueKind.Null)
                    _InsertCommand.Parameters[param].Value = DBNull.Value;
                else
                if (!string.IsNullOrWhiteSpace(column.Language))
                {
                    var enumerator = values[jsn].EnumerateObject();
                    var prop = enumerator.FirstOrDefault(l => l.Name == column.Language);
                    // A missing or non-string language value is stored as DBNull.
                    _InsertCommand.Parameters[param].Value = (prop.Value.ValueKind != System.Text.Json.JsonValueKind.String) ? DBNull.Value : prop.Value.GetString();
                }
                else
                {
                    _InsertCommand.Parameters[param].Value = column.Type switch
                    {
                        ColumnType.String => values[column.Name].GetString(),
                        ColumnType.Integer => values[column.Name].ValueKind == System.Text.Json.JsonValueKind.String ? int.Parse(values[column.Name].GetString()) : values[column.Name].GetInt32(),
                        ColumnType.DateTime => values[column.Name].GetDateTime(),
                        ColumnType.Double => values[column.Name].GetDouble(),
                        ColumnType.Boolean => values[column.Name].GetBoolean(),
                        _ => throw new NotImplementedException($"Column type {column.Type} not implemented")
                    };

                    // DbType.DateTime maps to the SQL Server datetime type, whose range starts at
                    // this bound, so earlier values are raised to it.
                    if (column.Type == ColumnType.DateTime && (DateTime)_InsertCommand.Parameters[param].Value < new DateTime(1753, 1, 1))
                        _InsertCommand.Parameters[param].Value = new DateTime(1753, 1, 1);
                }
            }

            try
            {
                // Only SqlException is filtered here; errors from other providers propagate.
                await _InsertCommand.ExecuteNonQueryAsync();
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                // some data already exists on the target, just ignore
                if (!ex.Message.Contains("Violation of PRIMARY KEY constraint"))
                    throw;
            }
        }

        /// <summary>
        /// Builds a filtered read on the archive table, newest versions first, limited to
        /// parameter.Top rows. Only keys that name a known column are used.
        /// </summary>
        public void PrepareCommand(System.Data.Common.DbCommand command, jalmevio.Controller.ArchiveDataParameter parameter, enmDBType dbtype)
        {
            int paramcnt = 1;
            var keys = parameter.Keys?.Where(k => Columns.Any(c => c.Name == k.Key)).ToList() ?? new();
            string condition = String.Join(" AND ", keys.Select(k => $"[{k.Key}] = @p{paramcnt++}"));
            // Numbering restarts so the parameter names match the ones already written into
            // condition.
            paramcnt = 1;
            keys.ForEach(k =>
            {
                var column = Columns.First(c => c.Name == k.Key);
                var dbparam = command.CreateParameter();
                dbparam.ParameterName = $"@p{paramcnt++}";
                dbparam.Value = column.Type switch
                {
                    ColumnType.String => k.Value.GetString(),
                    ColumnType.Integer => k.Value.GetInt32(),
                    ColumnType.DateTime => k.Value.GetDateTime(),
                    ColumnType.Double => k.Value.GetDouble(),
                    ColumnType.Boolean => k.Value.GetBoolean(),
                    _ => throw new NotImplementedException($"Column type {column.Type} not implemented")
                };
                command.Parameters.Add(dbparam);
            });

            if (parameter.DateFrom != DateTime.MinValue)
            {
                condition = String.Join(" AND ", new string[] { condition, $"[timestamp] >= @p{paramcnt}" });
                var dbparam = command.CreateParameter();
                dbparam.ParameterName = $"@p{paramcnt++}";
                dbparam.Value = parameter.DateFrom;
                command.Parameters.Add(dbparam);
            }
            if (parameter.DateTo != DateTime.MinValue)
            {
                condition = String.Join(" AND ", new string[] { condition, $"[timestamp] <= @p{paramcnt}" });
                var dbparam = command.CreateParameter();
                dbparam.ParameterName = $"@p{paramcnt++}";
                dbparam.Value = parameter.DateTo;
                command.Parameters.Add(dbparam);
            }
            // With no key filter the joined string starts with " AND ", which is cut off. No
            // filter at all gives 1=1.
            if (condition.StartsWith(" AND "))
                condition = condition.Substring(5);
            if (String.IsNullOrWhiteSpace(condition))
                condition = "1=1";

            // Stripping the suffix changes TableName on this entity. The query then rebuilds the
            // archive name.
            if (TableName.EndsWith("_Archive"))
                TableName = TableName.Substring(0, TableName.Length - "_Archive".Length);

            command.CommandText = dbtype == enmDBType.MSSQLLite ?
                $@"Select * from [{TableName}_Archive] where {condition} order by [sequencenumber] desc limit {parameter.Top}" :
                $@"Select TOP ({parameter.Top}) * from [{TableName}_Archive] with (nolock) where {condition} order by [sequencenumber] desc";
            // No time limit applies to this read.
            command.CommandTimeout = 0;
        }
    }
}
