/*
 * Keeps application state in a relational database, either SQL Server or SQLite, over one shared
 * connection. That state is key/value settings with a short in-memory cache, a log table, JSON
 * definitions of data and audit tables, and bulk inserts into those tables. Settings and table
 * definitions are all rows of the Settings table, read through GetSetting and written through
 * SetSetting, which sit on ExecuteQuery and ExecuteNonQuery. Commands normally pass
 * EnsureConnected first, which opens the connection and confirms the Settings and Logging tables
 * exist; Prepare creates those tables and seeds initial values. Bulk loading runs
 * BeginTransaction, then AddData calls, then CommitTransaction or RollbackTransaction, with the
 * pending transaction held in a field the public wrappers share.
 */
using jalmevio.BusinessLayer;
using jalmevio.Controller;
using jalmevio.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Text.Json;
using DataTable = jalmevio.Data.DataTable;

namespace jalmevio.DataLayer
{
    /// <summary>
    /// One instance owns one connection, and three semaphores coordinate the async callers that
    /// share it.
    /// </summary>
    public class DataContext: IDataContext, IDisposable
    {
        private readonly ILogger<DataContext> _Logger;
        private readonly IConfiguration _Configuration;
        /// <summary>
        /// Not readonly because Prepare replaces the database type, connection string and
        /// connection of a live instance.
        /// </summary>
        private enmDBType _DBType;
        /// <summary>
        /// Holds the decrypted form when decryption succeeds; IsConfigured and ConnectionString
        /// read this value.
        /// </summary>
        private string _ConnectionString;
        private readonly TableEntity _TableToCreate;
        /// <summary>
        /// Keyed by setting name; an entry holds its UTC expiry and the loaded entity, which is
        /// null for a prefixed name with no row, so misses for table definitions are cached too.
        /// </summary>
        private Dictionary<string, (DateTime validuntil, SettingEntity? value)> _Cache = [];
        /// <summary>
        /// Data and audit definitions collected by BeginTransaction; AddData feeds each row to
        /// every one of them.
        /// </summary>
        private TableEntity[]? _TableEntities;
        /// <summary>
        /// Opened by BeginTransaction; while set, public wrappers such as GetVersion,
        /// GetDataTables, SaveDataTable and Log run their commands inside it.
        /// </summary>
        private System.Data.Common.DbTransaction? _TableTransaction = null;
        private System.Data.Common.DbConnection _DbConnection;
        /// <summary>
        /// _DbSemaphore guards opening the connection and the swap in Prepare, _DbSettingsSemaphore
        /// makes each cached read or settings write one step, and _QuerySemaphore lets only one
        /// command execute at a time.
        /// </summary>
        private readonly SemaphoreSlim _DbSemaphore = new(1), _DbSettingsSemaphore = new(1), _QuerySemaphore = new(1);
        /// <summary>
        /// True only after the connection opened and both required tables were found;
        /// EnsureConnected's fast path relies on it.
        /// </summary>
        private bool _Connected;
        
        /// <summary>
        /// Explicit arguments win over configuration: dbtype falls back to the DatabaseType key,
        /// and the connection string falls back to the Default connection string, then to empty,
        /// which leaves IsConfigured false. An unsupported type throws here through
        /// CreateConnection.
        /// </summary>
        public DataContext(ILogger<DataContext> logger, IConfiguration configuration, enmDBType? dbtype = null, string? connectionString = null, TableEntity? tableToCreate = null)
        {
            _Logger = logger;
            _Configuration = configuration;
            _DBType = dbtype ?? _Configuration.GetValue<enmDBType>("DatabaseType");
            _ConnectionString = connectionString ?? _Configuration.GetConnectionString("Default") ?? "";
            try
            {
                // The connection string may be stored AES-encrypted; if decryption throws, the
                // value is kept as given, so plain strings work too.
                _ConnectionString = EncryptionHelper.DecryptAES(_ConnectionString);
            }
            catch {
            }
            // Stored only so Clone can pass it on.
            _TableToCreate = tableToCreate;
            _DbConnection = CreateConnection(_DBType, _ConnectionString);
            _Logger.LogInformation("Databasecontext created");
        }   

        /// <summary>
        /// Forwards only transitions away from Open; the Open notification is raised by
        /// EnsureConnected once the required tables are verified, so listeners do not see the
        /// connection as usable before that.
        /// </summary>
        private void OnConnectionStateChange(object s, StateChangeEventArgs e)
        {
            if (e.CurrentState != ConnectionState.Open)
            {
                StateChange?.Invoke(this, e);
            }
        }

        #region Instance

        /// <summary>
        /// Maps MSSQL to a SqlClient connection and MSSQLLite to a Sqlite connection; any other
        /// value throws NotImplementedException. The returned connection is not yet open.
        /// </summary>
        private System.Data.Common.DbConnection CreateConnection(enmDBType type, string connectionString)
        {
            System.Data.Common.DbConnection connection = type switch
            {
                enmDBType.MSSQL => new Microsoft.Data.SqlClient.SqlConnection(connectionString),
                enmDBType.MSSQLLite => new Microsoft.Data.Sqlite.SqliteConnection(connectionString),
                _ => throw new NotImplementedException($"Database type {type} is not implemented.")
            };
            // Subscribing here means each replacement connection made by Prepare also reports its
            // state changes.
            connection.StateChange += OnConnectionStateChange;
            return connection;
        }

        /// <summary>
        /// The copy gets its own connection, cache and semaphores. It receives the current
        /// connection string, and the constructor's decryption attempt runs again on it, keeping
        /// the string as is if that throws.
        /// </summary>
        public IDataContext Clone()
        {
            return new DataContext(_Logger, _Configuration, _DBType, _ConnectionString, _TableToCreate);
        }
        
        public event StateChangeEventHandler? StateChange;
        
        #endregion

        #region Helper

        /// <summary>
        /// Column names in built SQL go through this so their quoting matches the current database
        /// type.
        /// </summary>
        public string Mask(string name) => DBStatements.MaskColumn( name, _DBType);

        #region DB

        /// <summary>
        /// Returns true without locking when the connection is open and already verified.
        /// Otherwise, under _DbSemaphore, it opens the connection if needed and queries for the
        /// Settings and Logging tables. If either is missing, _Connected stays false until Prepare
        /// creates them. Errors are logged and turned into false rather than an exception.
        /// </summary>
        async Task<bool> EnsureConnected()
        {
            if (_DbConnection.State == ConnectionState.Open && _Connected)
                return true;
            await _DbSemaphore.WaitAsync();
            try
            {
                if (_DbConnection.State != ConnectionState.Open)
                {
                    await _DbConnection.OpenAsync();
                }
                _Connected = _DbConnection.State == ConnectionState.Open;
                if (_Connected)
                {
                    // ensure is false because ExecuteQuery would otherwise call EnsureConnected
                    // again and wait on the semaphore this method already holds; an empty result
                    // means the table is absent.
                    var settingsexists = await ExecuteQuery(DBStatements.CheckTable(_DBType), reader => reader.GetString(0), null, false, "Settings");
                    var log = await ExecuteQuery(DBStatements.CheckTable(_DBType), reader => reader.GetString(0), null, false, "Logging");
                    if (settingsexists.Count(x => x == "Settings") == 0 || log.Count(x => x == "Logging") == 0)
                    {
                        _Connected = false; // Reset connection state if settings are not available
                    }
                }
            }
            catch (Exception ex)
            {
                _Connected = false;
                _Logger.LogError(ex, "Error connecting to database");
            }
            finally
            {
                _DbSemaphore.Release();
            }
            // Raised on every successful slow-path pass as a Closed to Open transition, pairing
            // with the non-Open transitions forwarded by OnConnectionStateChange.
            if(_Connected && StateChange != null) {
                StateChange(this, new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
            }
            return _Connected;
        }

        private async Task<IEnumerable<T>> ExecuteQuery<T>(string sql, Func<System.Data.Common.DbDataReader, T> convert, System.Data.Common.DbTransaction? tx = null, bool ensure = true, params object[] parameter)
        {
            if (ensure && ! await EnsureConnected())
                throw new Exception("DB not connected");
            using var command = _DbConnection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = tx;
            // Queries time out after five seconds; ExecuteNonQuery does not set a timeout, so its
            // commands keep the provider default.
            command.CommandTimeout = 5;
            for (int i = 0; i < parameter.Length; i++)
            {
                var param = parameter[i];
                var dbParam = command.CreateParameter();
                dbParam.ParameterName = $"@p{i + 1}";
                dbParam.Value = param;
                command.Parameters.Add(dbParam);
            }
            _Logger.LogDebug("ExecuteQuery " + sql);
            // The semaphore is taken only around execution and reading, after the command is
            // built; the finally releases it even when the reader throws.
            await _QuerySemaphore.WaitAsync();
            try
            {
                using (var reader = await command.ExecuteReaderAsync()) {
                    var ret = new List<T>();
                    while (reader.Read())
                    {
                        ret.Add(convert(reader));
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                _Logger.LogError(ex, "Error executing query");
                throw;
            }
            finally
            {
                _QuerySemaphore.Release();
            }
        }

        private async Task ExecuteNonQuery(string sql, System.Data.Common.DbTransaction? tx = null, bool ensure = true, params object[] parameter)
        {
            if (ensure && !await EnsureConnected())
                throw new Exception("DB not connected");
            using var command = _DbConnection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = tx;
            for (int i = 0; i < parameter.Length; i++)
            {
                var param = parameter[i];
                var dbParam = command.CreateParameter();
                dbParam.ParameterName = $"@p{i + 1}";
                dbParam.Value = param;
                // For string parameters the size is widened to int.MaxValue, matching the
                // unbounded Value and Message columns created by EnsureCreated.
                if (dbParam.DbType == System.Data.DbType.String)
                {
                    dbParam.Size = int.MaxValue;
                }
                command.Parameters.Add(dbParam);
            }
            // Inserts into the Logging table are left out of the debug log.
            if (!sql.Contains("[Logging]"))
                _Logger.LogDebug("ExecuteNonQuery " + sql);
            await _QuerySemaphore.WaitAsync();
            try
            {
                await command.ExecuteNonQueryAsync();
            }
            finally
            {
                _QuerySemaphore.Release();
            }
        }

        /// <summary>
        /// Reads one row straight from the database, bypassing the cache. The mapping assumes the
        /// column order Name, Value, Created, Modified that EnsureCreated defines, and the method
        /// returns null when no row matches.
        /// </summary>
        private async Task<SettingEntity?> LoadSetting(string name, System.Data.Common.DbTransaction? tx = null)
        {
            var sql = DBStatements.SelectStatement("Settings", "*", Mask("Name") + " = @p1", _DBType);
            var settings = await ExecuteQuery(sql, reader => new SettingEntity
            {
                Name = reader.GetString(0),
                Value = reader.GetString(1),
                Created = reader.GetDateTime(2),
                Modified = reader.IsDBNull(3) ? null : reader.GetDateTime(3)
            }, tx, true, name);
            return settings.FirstOrDefault();
        }

        private async Task<SettingEntity[]> LoadSettings(System.Data.Common.DbTransaction? tx = null)
        {
            // @p1 is TableEntity.TablePrefix followed by %, so every setting whose name starts
            // with that prefix is excluded, and table definitions are only ever read one at a time
            // by LoadSetting.
            var sql = DBStatements.SelectStatement("Settings", "*", Mask("Name") + " not like @p1", _DBType);
            var settings = await ExecuteQuery(sql, reader => new SettingEntity
            {
                Name = reader.GetString(0),
                Value = reader.GetString(1),
                Created = reader.GetDateTime(2),
                Modified = reader.IsDBNull(3) ? null : reader.GetDateTime(3)
            }, tx, true, TableEntity.TablePrefix + "%");
            return [.. settings];
        }

        /// <summary>
        /// Modified is not written on insert, so a new row starts with a null Modified.
        /// </summary>
        private async Task CreateSetting(SettingEntity setting, System.Data.Common.DbTransaction? tx = null)
        {
            await ExecuteNonQuery(
                DBStatements.Insert("Settings", ["Name", "Value", "Created"],["@p1", "@p2", "@p3"], _DBType), 
                tx, true, setting.Name, setting.Value, setting.Created);
        }

        private async Task UpdateSetting(SettingEntity setting, System.Data.Common.DbTransaction? tx = null)
        {
            await ExecuteNonQuery(
                DBStatements.Update("Settings", ["Value", "Modified"], ["@p2", "@p3"], Mask("Name") + " = @p1", _DBType), 
                tx, true, setting.Name, setting.Value, setting.Modified ?? DateTime.UtcNow);
        }

        private async Task DeleteSetting(SettingEntity setting, System.Data.Common.DbTransaction? tx = null)
        {
            await ExecuteNonQuery(
                DBStatements.Delete("Settings", Mask("Name") + " = @p1", _DBType), 
                tx, true, setting.Name);
        }

        /// <summary>
        /// ID is an identity column, so only the four content columns are supplied.
        /// </summary>
        private async Task InsertLogging(LoggingEntity loggingEntity, System.Data.Common.DbTransaction? tx = null)
        {
            await ExecuteNonQuery(
                DBStatements.Insert("Logging",["Created", "Module", "Severity", "Message"],["@p1", "@p2", "@p3", "@p4"], _DBType), 
                tx, true, loggingEntity.Created, loggingEntity.Module, loggingEntity.Severity, loggingEntity.Message);
        }

        /// <summary>
        /// Builds the schema. For SQL Server it first makes sure the database itself exists, then
        /// it creates the Settings and Logging tables if they are missing. It works through
        /// temporary contexts whose connections are opened directly and whose commands pass ensure
        /// false, because EnsureConnected would reject a database without those tables. Any error
        /// is logged and rethrown.
        /// </summary>
        private async Task EnsureCreated()
        {
            try
            {
                if (_DBType != enmDBType.MSSQLLite)
                {
                    // Removing the catalog from the connection string gives a server-level
                    // connection that works before the database exists; when both Initial Catalog
                    // and Database are present, Database wins because it is read last.
                    var builder = new System.Data.Common.DbConnectionStringBuilder
                    {
                        ConnectionString = _ConnectionString
                    };
                    string? database = null;
                    if (builder.ContainsKey("Initial Catalog"))
                    {
                        database = builder["Initial Catalog"]?.ToString();
                        builder.Remove("Initial Catalog");
                    }
                    if (builder.ContainsKey("Database"))
                    {
                        database = builder["Database"]?.ToString();
                        builder.Remove("Database");
                    }
                    if (database == null)
                    {
                        throw new Exception("Database name is not specified in the connection string");
                    }
                    // The name reaches CreateDatabase as text rather than as a bound parameter, so
                    // only letters, digits and underscores are accepted; for example, My_DB1
                    // passes while My-DB is rejected.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(database, "^[a-zA-Z0-9_]+$"))
                    {
                        throw new Exception("Database name is not valid");
                    }
                    using var ds = new DataContext(_Logger, _Configuration, _DBType, builder.ConnectionString);
                    await ds._DbConnection.OpenAsync();
                    var databases = await ds.ExecuteQuery(DBStatements.CheckDatabase(_DBType),  reader=> reader.GetString(0), null, false, database);
                    if(databases == null || databases.FirstOrDefault() == null)
                    {
                        await ds.ExecuteNonQuery(DBStatements.CreateDatabase(database, _DBType), null, false);
                        // Waits five seconds after creating the database before the next
                        // connection targets it.
                        await Task.Delay(5000);
                    }
                }
                using var dsfinal = new DataContext(_Logger, _Configuration, _DBType, _ConnectionString);
                await dsfinal._DbConnection.OpenAsync();
                // Name is the primary key of Settings, which is why SetSetting updates or deletes
                // by name and a second insert of the same name fails.
                var settingsColumns = new TableEntity.Column[]{
                    new (){ Name = "Name", Type = TableEntity.ColumnType.String, MaxLength=255, IsPrimaryKey = true, IsNullable = false },
                    new (){ Name = "Value", Type = TableEntity.ColumnType.String, MaxLength=int.MaxValue, IsNullable = false },
                    new (){ Name = "Created", Type = TableEntity.ColumnType.DateTime, IsNullable = false },
                    new (){ Name = "Modified", Type = TableEntity.ColumnType.DateTime, IsNullable = true },
                };
                var loggingColumns = new TableEntity.Column[]{
                    new (){ Name = "ID", Type = TableEntity.ColumnType.Integer, IsIdentity = true, IsPrimaryKey = true , IsNullable = false },
                    new (){ Name = "Created", Type = TableEntity.ColumnType.DateTime, IsNullable = false },
                    new (){ Name = "Module", Type = TableEntity.ColumnType.String, MaxLength=250, IsNullable = false },
                    new (){ Name = "Severity", Type = TableEntity.ColumnType.String, MaxLength=50, IsNullable = false },
                    new (){ Name = "Message", Type = TableEntity.ColumnType.String, MaxLength=int.MaxValue, IsNullable = false },
                };
                // Both CREATE statements are sent as one batch separated by a semicolon.
                await dsfinal.ExecuteNonQuery(DBStatements.CreateTableIfNotExists("Settings", settingsColumns, _DBType) + ";\n" + DBStatements.CreateTableIfNotExists("Logging", loggingColumns, _DBType), null, false);
                dsfinal.Dispose();
            }
            catch (Exception ex)
            {
                _Logger.LogError(ex, "Error creating settings table");
                throw;
            }
        }

        /// <summary>
        /// A name with an unexpired cache entry costs no query. A name starting with TablePrefix is
        /// loaded alone and cached for ten minutes, even when absent. Any other name reloads all
        /// non-prefixed settings and refreshes each of their entries. A name missing from the table
        /// gets no entry and repeats that full reload on every call.
        /// </summary>
        private async Task<string?> GetSetting(string name, System.Data.Common.DbTransaction? tx = null)
        {
            await _DbSettingsSemaphore.WaitAsync();
            try
            {
                if (_Cache.ContainsKey(name) && _Cache[name].validuntil > DateTime.UtcNow)
                {
                    return _Cache[name].value?.Value;
                }
                if (name.StartsWith(TableEntity.TablePrefix))
                {
                    var setting = await LoadSetting(name, tx);
                    _Cache[name] = (DateTime.UtcNow.AddMinutes(10), setting);
                    return setting?.Value;
                }
                else
                {
                    var settings = await LoadSettings(tx);
                    settings.ToList().ForEach(s =>
                    {
                        _Cache[s.Name] = (DateTime.UtcNow.AddMinutes(10), s);
                    });
                    return settings.FirstOrDefault(s => s.Name == name)?.Value;
                }
            }
            finally
            {
                _DbSettingsSemaphore.Release();
            }
        }

        /// <summary>
        /// Picks one of four outcomes from the stored row and the new value: both null does
        /// nothing, a new name inserts, a null value deletes, and otherwise Value and Modified are
        /// updated. For example, SetSetting("Paused", null) removes the Paused row, so
        /// GetPausedState reports false afterwards.
        /// </summary>
        private async Task SetSetting(string name, string? value, System.Data.Common.DbTransaction? tx = null)
        {
            await _DbSettingsSemaphore.WaitAsync();
            try
            {
                // Reads the row directly rather than from the cache, so the choice between insert
                // and update follows the database as seen inside the caller's transaction.
                var setting = await LoadSetting(name, tx);
                if (setting == null && value == null)
                {
                    return;
                }
                if (setting == null && value != null)
                {
                    setting = new SettingEntity
                    {
                        Name = name,
                        Value = value,
                        Created = DateTime.UtcNow
                    };
                    await CreateSetting(setting, tx);
                }
                else if (setting != null && value == null)
                {
                    await DeleteSetting(setting, tx);
                }
                else
                {
                    setting!.Value = value;
                    setting.Modified = DateTime.UtcNow;
                    await UpdateSetting(setting, tx);
                }
                // The entry is stamped with the current time, which already counts as expired in
                // GetSetting's comparison, so the next read reloads from the database; after a
                // delete, the stored old entity is therefore never served.
                _Cache[name] = (DateTime.UtcNow, setting);


            }
            finally
            {
                _DbSettingsSemaphore.Release();
            }
        }
        /// <summary>
        /// Public entry points of this shape pass the open table transaction, or null when none is
        /// active.
        /// </summary>
        public Task<string> GetVersion() => GetVersion(_TableTransaction);

        private async Task<string> GetVersion(System.Data.Common.DbTransaction? tx = null)
        {
            // A missing Version setting yields an empty string rather than null.
            return await GetSetting("Version", tx) ?? string.Empty;
        }

        #endregion
        #region Ziele

        public Task<DataTable[]> GetDataTables() => GetDataTables(_TableTransaction);
        
        /// <summary>
        /// The configured tables are one JSON array under the DataTables setting; a missing setting
        /// or JSON null gives an empty array, while malformed JSON throws from the serializer.
        /// </summary>
        private async Task<DataTable[]> GetDataTables(System.Data.Common.DbTransaction? tx = null)
        {
            var settings = await GetSetting("DataTables", tx);
            if (settings == null)
            {
                return [];
            }
            return JsonSerializer.Deserialize<DataTable[]>(settings) ?? [];
        }

        public Task SaveDataTables(DataTable[] dataTables) => SaveDataTables(dataTables, _TableTransaction);

        private async Task SaveDataTables(DataTable[] dataTables, System.Data.Common.DbTransaction? tx = null)
        {
            await SetSetting("DataTables", JsonSerializer.Serialize(dataTables), tx);
        }

        public Task SaveDataTable(DataTable dataTable) => SaveDataTable(dataTable, _TableTransaction);

        /// <summary>
        /// Replaces the entry with the same name, moving it to the end of the array, or appends it
        /// when new. A change to either activation flag, or a new table with either flag on, is
        /// written to the logger at LogLevel.None before saving.
        /// </summary>
        private async Task SaveDataTable(DataTable dataTable, System.Data.Common.DbTransaction? tx = null)
        {
            var dataTables = await GetDataTables(tx);
            var current = dataTables.FirstOrDefault(c => c.Name == dataTable.Name);
            if ((current == null && (dataTable.ActivateTabledata || dataTable.ActivateAuditdata)) 
                || (current != null && (current.ActivateAuditdata != dataTable.ActivateAuditdata || current.ActivateTabledata != dataTable.ActivateTabledata)))
            {
                _Logger.Log(LogLevel.None, "Settings changed:\n{Settings}", JsonSerializer.Serialize(dataTable));
            }
            await SaveDataTables([.. dataTables.Where(c => c.Name != dataTable.Name), dataTable], tx);
        }

        /// <summary>
        /// Drops the data table and the audit table for this definition, deletes their stored
        /// definitions and clears both created flags, all in one transaction that is rolled back
        /// and rethrown on failure; the flags on the dataTable object stay cleared in memory in
        /// that case.
        /// </summary>
        public async Task DropDataTable(DataTable dataTable)
        {
            await EnsureConnected();
            _Logger.Log(LogLevel.None, "DropDataTable:\n{name}", dataTable.Name);
            await using var tx = await _DbConnection.BeginTransactionAsync();
            try
            {
                // The entity is built from an empty datacatalogObject; false selects the data
                // table here and true below selects the audit table, as in Process.
                var tableentity = new TableEntity(dataTable, new(), false);
                await ExecuteNonQuery(tableentity.DropTable(_DBType), tx);
                await SetSetting(tableentity.TableName, null, tx);
                tableentity = new TableEntity(dataTable, new(), true);
                await ExecuteNonQuery(tableentity.DropTable(_DBType), tx);
                await SetSetting(tableentity.TableName, null, tx);
                dataTable.AuditTableCreated = false;
                dataTable.DataTableCreated = false;
                await SaveDataTable(dataTable, tx);
                await tx.CommitAsync();
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                _Logger.LogError(ex, "DropDataTable:\n{name}", dataTable.Name);
                throw;
            }
        }

        #endregion
        #region Settings

        /// <summary>
        /// Each value is read under its own key and assigned only when present, so absent keys keep
        /// the defaults of a new Settings. The four credential values are stored encrypted. If
        /// decrypting one throws, it and the credentials after it keep their defaults, and reading
        /// resumes at InforAuthorisationUrl.
        /// </summary>
        public async Task<Settings> GetSettings()
        {
            Settings ret = new();
            string? settings;
            settings = await GetSetting("DataCatalog");
            if (settings != null)
            {
                ret.DataCatalog = settings;
            }
            settings = await GetSetting("DataLake");
            if (settings != null)
            {
                ret.DataLake = settings;
            }
            settings = await GetSetting("InforUrl");
            if (settings != null)
            {
                ret.SettingsInfor.InforUrl = settings;
            }
            settings = await GetSetting("InforTenantId");
            if (settings != null)
            {
                ret.SettingsInfor.TenantId = settings;
            }
            settings = await GetSetting("InforOauthAuthority");
            if (settings != null)
            {
                ret.SettingsInfor.TokenOauth = settings;
            }
            try
            {
                settings = await GetSetting("InforClientIdentity");
                if (settings != null)
                {
                    ret.SettingsInfor.ClientIdentity = EncryptionHelper.DecryptAES(settings);
                }
                settings = await GetSetting("InforClientSecret");
                if (settings != null) {
                    ret.SettingsInfor.ClientSecret = EncryptionHelper.DecryptAES(settings);
                }
                settings = await GetSetting("InforUserName");
                if (settings != null)
                {
                    ret.SettingsInfor.UserName = EncryptionHelper.DecryptAES(settings);
                }
                settings = await GetSetting("InforUserPassword");
                if (settings != null)
                {
                    ret.SettingsInfor.UserPassword = EncryptionHelper.DecryptAES(settings);
                }
            }
            catch { }
            settings = await GetSetting("InforAuthorisationUrl");
            if (settings != null)
            {
                ret.SettingsInfor.AuthorisationUrl = settings;
            }
            return ret;
        }

        /// <summary>
        /// Writes every key in turn without a transaction, so a failure midway leaves earlier keys
        /// saved; a null plain value deletes its key through SetSetting. Credentials are encrypted
        /// before storage, matching the decryption in GetSettings.
        /// </summary>
        public async Task SaveSettings(Settings settings)
        {
            await SetSetting("DataCatalog", settings.DataCatalog);
            await SetSetting("DataLake", settings.DataLake);
            await SetSetting("InforUrl", settings.SettingsInfor.InforUrl);
            await SetSetting("InforTenantId", settings.SettingsInfor.TenantId);
            await SetSetting("InforOauthAuthority", settings.SettingsInfor.TokenOauth);
            await SetSetting("InforClientIdentity", EncryptionHelper.EncryptAES(settings.SettingsInfor.ClientIdentity));
            await SetSetting("InforClientSecret", EncryptionHelper.EncryptAES(settings.SettingsInfor.ClientSecret));
            await SetSetting("InforUserName", EncryptionHelper.EncryptAES(settings.SettingsInfor.UserName));
            await SetSetting("InforUserPassword", EncryptionHelper.EncryptAES(settings.SettingsInfor.UserPassword));
            await SetSetting("InforAuthorisationUrl", settings.SettingsInfor.AuthorisationUrl);
        }

        public async Task<string> GetLicense()
        {
            var license = await GetSetting("License");
            return license ?? "";
        }

        public async Task SetLicense(string license)
        {
            await SetSetting("License", license);
        }

        /// <summary>
        /// Both keys share one encrypted value: the private key, a NUL character, then the public
        /// key. The split stops after two parts, so NUL characters after the first stay in the
        /// public key. With no stored value, both keys come back empty.
        /// </summary>
        public async Task<(string privateKey, string publicKey)> GetKeys()
        {
            var keys = await GetSetting("Keys");
            if (keys == null)
            {
                return ("", "");
            }
            else {
                var temp = EncryptionHelper.DecryptAES(keys).Split('\0', 2);
                return (temp[0], temp[1]);
            }
        }

        public async Task SetKeys(string privateKey, string publicKey)
        {
            await SetSetting("Keys", EncryptionHelper.EncryptAES(privateKey + "\0" + publicKey));
        }

        public async Task SavePausedState(bool paused)
        {
            // Stored as the text of bool.ToString, True or False, which bool.Parse in
            // GetPausedState reads back.
            await SetSetting("Paused", paused.ToString());
        }

        /// <summary>
        /// An absent setting means not paused, while stored text that is not a boolean makes
        /// bool.Parse throw.
        /// </summary>
        public async Task<bool> GetPausedState()
        {
            var paused = await GetSetting("Paused");
            if (paused == null)
            {
                return false;
            }
            return bool.Parse(paused);
        }

        public async Task SaveMaxParallel(int maxParallel)
        {
            await SetSetting("MaxParallel", maxParallel.ToString());
        }
        /// <summary>
        /// Missing and non-numeric values both give 1.
        /// </summary>
        public async Task<int> GetMaxParallel()
        {
            var maxParallel = await GetSetting("MaxParallel");
            if (maxParallel != null && int.TryParse(maxParallel, out int result))
            {
                return result;
            }
            return 1;
        }


        public async Task Log(LoggingEntity logging) => await Log(logging, _TableTransaction);

        
        /// <summary>
        /// Uses the given transaction, so log rows written through the public Log during a table
        /// transaction are committed or rolled back with it.
        /// </summary>
        private async Task Log(LoggingEntity logging, System.Data.Common.DbTransaction? tx = null)
        {
            await InsertLogging(logging, tx);
        }


        /// <summary>
        /// Falls back to Error when the setting is absent or unparsable; Enum.TryParse accepts
        /// names such as Warning and numeric text such as 3.
        /// </summary>
        public async Task<LogLevel> GetLogLevelAsync()
        {
            var levelstr = await GetSetting("LogLevel");
            if (levelstr == null)
            {
                return LogLevel.Error;
            }
            if (Enum.TryParse<LogLevel>(levelstr, out var level))
            {
                return level;
            }
            return LogLevel.Error;
        }

        public async Task SetLogLevelAsync(LogLevel logLevel) => await SetSetting("LogLevel", logLevel.ToString());

        /// <summary>
        /// count becomes the row limit of the SELECT and rows are ordered by ID descending, so the
        /// newest entries come first; a count of 0 returns no rows, which IsConnectable uses to
        /// probe the Logging table.
        /// </summary>
        public async Task<LoggingEntity[]> GetLogging(int count)
        {
            var sql = DBStatements.SelectStatement("Logging", count.ToString(), Mask("Created") + "," +  Mask("Module") + "," +  Mask("Severity") + "," +  Mask("Message"), null, Mask("ID") + " DESC", _DBType);
            var logging = await ExecuteQuery(sql, reader => new LoggingEntity
            {
                Created = reader.GetDateTime(0),
                Module = reader.GetString(1),
                Severity = reader.GetString(2),
                Message = reader.GetString(3)
            });
            return [.. logging];
        }

        #endregion
        /// <summary>
        /// Sets up the database named by the arguments, then switches this instance to it. A
        /// temporary context creates the schema. When no Version exists it seeds version 0.1, a new
        /// key pair, log level Error and the paused state. Any other stored version throws and
        /// leaves this instance unchanged.
        /// </summary>
        public async Task Prepare(enmDBType type, string connectionstring)
        {
            // Holding _DbSemaphore keeps EnsureConnected from opening the old connection while it
            // is being replaced; the temporary context uses its own semaphores, so its calls do
            // not wait on this one.
            await _DbSemaphore.WaitAsync();
            try
            {
                using var tmp = new DataContext(_Logger, _Configuration, type, connectionstring);
                await tmp.EnsureCreated();
                var version = await tmp.GetSetting("Version");
                if (version != "0.1")
                {
                    if (version != null)
                    {
                        throw new Exception("Version Setting not found!");
                    }
                    await tmp.SetSetting("Version", "0.1");
                    var keys = EncryptionHelper.CreateKeyPair();
                    await tmp.SetKeys(keys.Item2, keys.Item1);
                    await tmp.SetLogLevelAsync( LogLevel.Error);
                    await tmp.SavePausedState(true);
                }
                // The old connection is disposed and the cache cleared so no value from the
                // previous database survives the switch.
                _ConnectionString = connectionstring;
                _DBType = type;
                _DbConnection.Dispose();
                _DbConnection = CreateConnection(type, connectionstring);
                _Cache.Clear();
            }
            finally
            {
                _DbSemaphore.Release();
            }
            // Runs after the release because it reaches EnsureConnected, which needs _DbSemaphore;
            // it opens and verifies the new connection and refills the cache.
            await GetSetting("Version");
        }

        public bool IsConfigured => !string.IsNullOrWhiteSpace(_ConnectionString);

        public string ConnectionString => _ConnectionString;

        /// <summary>
        /// A blank connection string gives false without touching the database. Otherwise the
        /// database counts as reachable only if the connection opens, both tables exist and a read
        /// from each succeeds; any exception becomes false.
        /// </summary>
        public async Task<bool> IsConnectable()
        {
            if (!IsConfigured)
            {
                return false;
            }
            try
            {
                var con = await EnsureConnected();
                if (!con)
                {
                    return false;
                }
                await LoadSetting("Version");
                await GetLogging(0);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With version 0.1 already stored, Prepare only creates missing tables and reopens the
        /// connection; an unconfigured instance is left alone.
        /// </summary>
        public async Task Upgrade()
        {
            if (!string.IsNullOrWhiteSpace(_ConnectionString))
            {
                await Prepare(_DBType, _ConnectionString);
            }
        }
        /// <summary>
        /// Tests connection details on a throwaway context, leaving this instance's connection and
        /// cache untouched.
        /// </summary>
        public async Task<bool> TryConnect(enmDBType type, string connectionstring)
        {
            using var tmp = new DataContext(_Logger, _Configuration, type, connectionstring);
            return await tmp.IsConnectable();
        }
        
        #endregion
        #region DataTable TableEntity

        /// <summary>
        /// The archive flag chooses between the data and audit definition names, and a missing
        /// setting gives null.
        /// </summary>
        public async Task<TableEntity?> GetTableEntity(string tablename, bool archive)
        {
            var value = await GetSetting(TableEntity.GetTableName(tablename, archive));
            if (value == null)
            {
                return null;
            }
            return JsonSerializer.Deserialize<TableEntity>(value);
        }


        /// <summary>
        /// For each enabled kind, data and audit, the definition derived from data is serialized
        /// and compared with the JSON stored under that table's setting name. A missing setting
        /// creates the table, different JSON alters it from the stored definition, and equal JSON
        /// does nothing. Each kind's schema change, stored JSON and created flag are written in one
        /// transaction, so the definition is saved only together with its schema change.
        /// </summary>
        public async Task Process(DataTable table, datacatalogObject data)
        {
            if (data == null)
            {
                return;
            }
            // Table data
            if (table.ActivateTabledata)
            {

                var tablename = TableEntity.GetTableName(table.Name, false);
                // Reads past the cache so the comparison uses the definition actually stored in
                // the database.
                var setting = await LoadSetting(tablename);
                string? currentjson = setting?.Value;
                var tableentity = new TableEntity(table, data, false);
                if (tableentity == null)
                {
                    return;
                }
                var desiredjson = JsonSerializer.Serialize(tableentity);
                // For example, when data brings a new column, the serialized definitions differ
                // and ModifyTable receives the stored definition as the previous state.
                if (currentjson == null || currentjson != desiredjson) // table structure needs to be updated
                {
                    await using var tx = await _DbConnection.BeginTransactionAsync();
                    try
                    {
                        if (currentjson == null || setting == null)
                        {
                            
                            await ExecuteNonQuery(tableentity.CreateTable(_DBType), tx);
                        }
                        else
                        {
                            await ExecuteNonQuery(tableentity.ModifyTable(_DBType, JsonSerializer.Deserialize<TableEntity>(currentjson)!), tx);
                        }
                        await SetSetting(tablename, desiredjson, tx);
                        // The flag is saved only the first time, so later structure changes do not
                        // rewrite the DataTables setting.
                        if (!table.DataTableCreated)
                        {
                            table.DataTableCreated = true;
                            await SaveDataTable(table, tx);
                        }

                        await tx.CommitAsync();
                    }
                    catch (Exception ex)
                    {
                        await tx.RollbackAsync();
                        throw;
                    }
                }
            }
            // Audit
            if (table.ActivateAuditdata)
            {
                var tablename = TableEntity.GetTableName(table.Name, true);
                var setting = await LoadSetting(tablename);
                string? currentjson = setting?.Value;
                var tableentity = new TableEntity(table, data, true);
                if(tableentity == null)
                {
                    return;
                }
                var desiredjson = JsonSerializer.Serialize(tableentity);
                if (currentjson == null || currentjson != desiredjson) // table structure needs to be updated
                {
                    // Both JSON strings are logged at debug level when an audit structure changes.
                    _Logger.LogDebug(desiredjson + "\r\n" + currentjson);
                    await using var tx = await _DbConnection.BeginTransactionAsync();
                    try
                    {
                        if (currentjson == null || setting == null)
                        {
                            await ExecuteNonQuery(tableentity.CreateTable(_DBType), tx);
                        }
                        else
                        {
                            await ExecuteNonQuery(tableentity.ModifyTable(_DBType, JsonSerializer.Deserialize<TableEntity>(currentjson)!), tx);
                        }
                        await SetSetting(tablename, desiredjson, tx);
                        if (!table.AuditTableCreated)
                        {
                            table.AuditTableCreated = true;
                            await SaveDataTable(table, tx);
                        }
                        await tx.CommitAsync();
                    }
                    catch (Exception ex)
                    {
                        await tx.RollbackAsync();
                        throw;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Prepares a bulk load. It loads the stored definition of each enabled table kind and
        /// returns false with an error log when one is missing or deserializes to null, before any
        /// transaction starts. On success it opens the transaction that the public wrappers and
        /// AddData then share, and each definition prepares its insert command inside it.
        /// </summary>
        public async Task<bool> BeginTransaction(DataTable table)
        {
            TableEntity? tableEntity = null, archiveEntity = null;
            if (table.ActivateTabledata)
            {
                var tn = TableEntity.GetTableName(table.Name, false);
                var s = await GetSetting(tn, null);
                if (s == null)
                {
                    _Logger.LogError("Table " + tn + " Archive not found in settings");
                    return false;
                }
                tableEntity = JsonSerializer.Deserialize<TableEntity>(s);
                if (tableEntity == null)
                {
                    _Logger.LogError("Table " + tn + " Archive couldn't be deserialized");
                    return false;
                }
            }
            if(table.ActivateAuditdata)
            {
                var tn = TableEntity.GetTableName(table.Name, true);
                var s = await GetSetting(tn, null);
                if (s == null)
                {
                    _Logger.LogError("Table " + tn + " Archive not found in settings");
                    return false;
                }
                archiveEntity = JsonSerializer.Deserialize<TableEntity>(s);
                if (archiveEntity == null)
                {
                    _Logger.LogError("Table " + tn + " Archive couldn't be deserialized");
                    return false;
                }
            }
            _TableTransaction = await _DbConnection.BeginTransactionAsync();
            // Keeps only the definitions that were loaded, so with only auditing enabled the array
            // holds just the audit definition.
            _TableEntities = [.. new TableEntity?[] { tableEntity, archiveEntity }.Where(t=> t!= null).Select(t=> t!)];
            tableEntity?.CreateInsertCommand(_DBType, _DbConnection, _TableTransaction, table, _Logger);
            archiveEntity?.CreateInsertCommand(_DBType, _DbConnection, _TableTransaction, table, _Logger);
            return true;
        }

        /// <summary>
        /// Does nothing when BeginTransaction never succeeded; otherwise the same data string goes
        /// to each table's insert in order, data table before audit table.
        /// </summary>
        public async Task AddData(string data)
        {
            if (_TableEntities == null)
                return;
            foreach (var t in _TableEntities)
            {
                await t.InsertData(data);
            }
        }

        /// <summary>
        /// Commit and rollback both dispose the transaction and clear the field, so later public
        /// calls run without a transaction; with no transaction open, both return quietly.
        /// </summary>
        public async Task CommitTransaction()
        {
            if (_TableTransaction == null)
                return;
            await _TableTransaction.CommitAsync();
            await _TableTransaction.DisposeAsync();
            _TableTransaction = null;
        }

        public async Task RollbackTransaction()
        {
            if (_TableTransaction == null)
                return;
            await _TableTransaction.RollbackAsync();
            await _TableTransaction.DisposeAsync();
            _TableTransaction = null;
        }

        /// <summary>
        /// Reads rows through the audit definition of the named table, which fills the command text
        /// and parameters from parameter. Each row becomes a dictionary from column name to value,
        /// with DBNull.Value for database nulls; an unknown table gives an empty list.
        /// </summary>
        public async Task<List<Dictionary<string, object?>>> ReadData(string tablename, ArchiveDataParameter parameter)
        {
            var tableentity = await GetTableEntity(tablename, true);
            if (tableentity == null)
            {
                return new();
            }
            using var command = _DbConnection.CreateCommand();
            tableentity.PrepareCommand(command, parameter, _DBType);
            _Logger.LogDebug("ReadData: " + command.CommandText);
            using var reader = await command.ExecuteReaderAsync();
            List<Dictionary<string, object?>> result = [];
            try
            {
                while (reader.Read())
                {
                    Dictionary<string, object?> row = [];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var name = reader.GetName(i);
                        if (reader.IsDBNull(i))
                        {
                            row.Add(name, DBNull.Value);
                        }
                        else
                        {
                            row.Add(name, reader.GetValue(i));
                        }
                    }
                    result.Add(row);
                }
                return result;
            }
            finally
            {
                reader.Close();
            }
        }


        #endregion
        #region Clean up

        /// <summary>
        /// Closes an open connection before disposing it; the close raises a state change that
        /// OnConnectionStateChange forwards to StateChange subscribers.
        /// </summary>
        public void Dispose()
        {
            if (_DbConnection.State == ConnectionState.Open)
            {
                _DbConnection.Close();
            }
            _DbConnection.Dispose();
        }

        #endregion
    }
}
