/*
 * Backs a settings page: it edits the database connection, the data lake connection and its table
 * list, and the license. OnInitializedAsync fills the bound properties from the live connection
 * string, stored settings and the license server. The page then calls the public actions, which
 * test or save these values and report each outcome through a snackbar instead of throwing. The
 * connection form round-trips through GetConnection, which Connect, Apply and ModifyDbSettings all
 * share. Actions that change synced tables pause the data lake service first and resume it
 * afterwards only if they were the one to pause it.
 */
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using jalmevio.BusinessLayer;
using jalmevio.Components.Pages;
using jalmevio.Data;
using DataTable = jalmevio.Data.DataTable;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace jalmevio.Components.ViewModel;

public class SettingsViewModel(
    ILogger<SettingsViewModel> logger,
    IDataContext dbContext,
    IConfiguration configuration,
    ISnackbar snackbarService,
    IJSRuntime jsRuntime,
    IDataLakeClient dlClient,
    IDataLakeService dataLakeService,
    ILicenseServer licenseServer,
    IServicesState servicesState,
    IDialogService dialogService,
    IStringLocalizer<Main> stringLocalizer) : Generic.ViewModelBase
{
    private readonly ILogger<SettingsViewModel> _Logger = logger;
    private readonly IDataContext               _DataContext = dbContext;
    private readonly IConfiguration             _Configuration = configuration;
    private readonly ISnackbar                  _SnackbarService = snackbarService;
    private readonly IJSRuntime                 _JsRuntime = jsRuntime;
    private readonly IDataLakeClient            _DlClient = dlClient;
    private readonly IDataLakeService           _DataLakeService = dataLakeService;
    private readonly ILicenseServer             _LicenseServer = licenseServer;
    private readonly IServicesState             _ServicesState = servicesState;
    private readonly IDialogService             _DialogService = dialogService;

    //Language definition
    private readonly IStringLocalizer<Main> L = stringLocalizer;

    public License License { get; set; } = new();
    public string LicenseInformation { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string TableSearch { get; set; } = string.Empty;

    public IServicesState ServicesState => _ServicesState;
    /// <summary>
    /// The connection string is split into these separate form fields, with Other holding every
    /// remaining key=value pair; GetConnection joins them back together.
    /// </summary>
    public enmDBType SelectedDatabaseType { get; set; }
    public string Server { get; set; }
    public string? Database { get; set; }
    public bool TrustedConnection { get; set; }
    public string? User { get; set; }
    public string? Password { get; set; }
    public string? Other { get; set; }
    /// <summary>
    /// True only when security settings are loaded and hold an OAuth token but no client identity,
    /// e.g. TokenOauth "abc" with ClientIdentity "" gives true; a null InforSecurity gives false.
    /// </summary>
    public bool InvalidCredentials => InforSecurity is { TokenOauth: not "", ClientIdentity: "" };

    public string? DataCatalog { get; set; }
    public string? DataLake { get; set; }
    public SecuritySettings? InforSecurity { get; set; }
    public DataTable[]? DataTables { get; set; }
    public bool SupportExpirationDatePassed { get; set; } = false;
    public bool TableFilterSelected { get; set; } = false;
    /// <summary>
    /// Keeps a table when both tests pass: with TableFilterSelected set, a table must have audit
    /// data or table data active, and any search text must occur in the name ignoring case, so
    /// "ord" matches "Orders".
    /// </summary>
    public Func<DataTable, bool> TableFilter => new(table =>
        (!TableFilterSelected || table.ActivateAuditdata || table.ActivateTabledata) &&
        (string.IsNullOrWhiteSpace(TableSearch) || table.Name.ToLower().Contains(TableSearch.ToLower()))
    );

    public override async Task OnInitializedAsync()
    {
        _Logger.LogInformation("SettingsViewModel.OnInitializedAsync");

        try
        {
            // Defaults from a fresh Settings instance, so the page shows values even when the
            // method returns early below or no data lake is configured yet.
            DataCatalog = new Settings().DataCatalog;
            DataLake = new Settings().DataLake;

            // Nothing below can run without a configured data context, so the connection fields
            // stay empty.
            if (!_DataContext.IsConfigured)
                return;

            SelectedDatabaseType = _Configuration.GetValue<enmDBType>("DatabaseType");
            var connectionString = _DataContext.ConnectionString;
            string[] affirmatives = ["yes", "true"];
            string[] excludeothers = ["server", "database", "initial catalog", "trusted_connection", "user id", "password"];

            DbConnectionStringBuilder builder = new() { ConnectionString = connectionString };
            if (builder.TryGetValue("Server", out var server))
                Server = server.ToString();
            if (builder.TryGetValue("Database", out var database))
                Database = database.ToString();
            // "Initial Catalog" is used only when no "Database" key was found, so "Database" wins
            // when both are present.
            if (builder.TryGetValue("Initial Catalog", out var catalog) && Database == null)
                Database = catalog.ToString();
            // Only "yes" or "true", in any case, count as trusted; "SSPI" or a missing value
            // leaves it false.
            if (builder.TryGetValue("Trusted_Connection", out var trusted))
                TrustedConnection = affirmatives.Contains(trusted?.ToString()?.ToLower());
            if (builder.TryGetValue("User ID", out var userId))
                User = userId.ToString();
            if (builder.TryGetValue("Password", out var password))
                Password = password.ToString();
            // Keys not in excludeothers are kept as "key=value" pairs joined by "; ". For
            // "Server=a;Database=b;Encrypt=True", Server becomes "a", Database "b", and Other
            // holds just the Encrypt pair.
            Other = string.Join("; ", builder.Keys
                .Cast<string>()
                .Where(key => !excludeothers.Contains(key))
                .Select(key => $"{key}={builder[key]}"));

            if (ServicesState.IsDataLakeConfigured)
            {
                var settings = await _DataContext.GetSettings();
                DataCatalog = settings.DataCatalog;
                DataLake = settings.DataLake;
                InforSecurity = settings.SettingsInfor;
            }

            (License, ServicesState.IsLicenseValid, ServicesState.LicenseExpiration) = await _LicenseServer.GetLicense();
            // Compares against local time, so the flag is set once the returned expiration is in
            // the past.
            SupportExpirationDatePassed = ServicesState.LicenseExpiration < DateTime.Now;

            if (ServicesState.IsLicenseValid)
            {
                // The table list is loaded and merged with stored tables only under a valid
                // license; without one, DataTables stays null.
                await LoadDataTables(_DlClient, true);
            }

            await base.OnInitializedAsync();

            // Each change on the shared services state raises a property change here, so the page
            // re-renders.
            _ServicesState.PropertyChanged += (s, e) => OnPropertyChanged(nameof(OnInitializedAsync));

            _Logger.LogInformation("SettingsViewModel.OnInitializedAsync finished");
        }
        catch (Exception ex)
        {
            _Logger.LogError(ex, "SettingsViewModel.OnInitializedAsync");
        }
    }

    #region General Settings

    /// <summary>
    /// Rebuilds a connection string from the form fields, skipping blank ones and adding
    /// Trusted_Connection only when it is checked. Other is split on ';' with entries trimmed, and
    /// each entry is split at its first '=' so values may contain '='; for example "Encrypt=True;
    /// App=x=y" adds Encrypt "True" and App "x=y".
    /// </summary>
    private string GetConnection()
    {
        var builder = new DbConnectionStringBuilder();
        if (!string.IsNullOrWhiteSpace(Server))
            builder.Add("Server", Server);
        if (!string.IsNullOrWhiteSpace(Database))
            builder.Add("Database", Database);
        if (!string.IsNullOrWhiteSpace(User))
            builder.Add("User ID", User);
        if (!string.IsNullOrWhiteSpace(Password))
            builder.Add("Password", Password);
        if (TrustedConnection)
            builder.Add("Trusted_Connection", true);
        if (!string.IsNullOrWhiteSpace(Other))
            Other.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList().ForEach(p =>
            {
                var keyValue = p.Split('=', 2);
                builder.Add(keyValue[0].Trim(), keyValue[1].Trim());
            });
        return builder.ConnectionString;
    }

    /// <summary>
    /// Only tests the connection and reports the result; nothing is saved, unlike Apply.
    /// </summary>
    public async Task Connect()
    {
        try
        {
            await _DataContext.TryConnect(SelectedDatabaseType, GetConnection());
            _SnackbarService.Add(L["Success"], Severity.Success);
        }
        catch (Exception ex)
        {
            _SnackbarService.Add($"{L["Failed"]}: {ex.Message}", Severity.Error);
        }
    }

    public async Task Apply()
    {
        try
        {
            // The settings file is written before Prepare runs, so if Prepare throws, the file
            // already holds the new values but the page is not reloaded.
            ModifyDbSettings();
            await _DataContext.Prepare(SelectedDatabaseType, GetConnection());
            await _JsRuntime.InvokeVoidAsync("reloadPage");
        }
        catch (Exception ex)
        {
            _SnackbarService.Add($"{L["Failed"]}: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Lies under the machine-wide common application data folder, so every user on the machine
    /// shares the same settings.
    /// </summary>
    public static string DbSettingsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torbelix/jalmevio");

    /// <summary>
    /// Replaces the whole dbsettings.json with two keys: the AES-encrypted connection string under
    /// ConnectionStrings:Default, and the database type as its enum name. Any other content in the
    /// file is not kept.
    /// </summary>
    private void ModifyDbSettings()
    {
        var folderPath = DbSettingsFolder;
        var jsonFilePath = Path.Combine(folderPath, "dbsettings.json");

        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }

        if (!File.Exists(jsonFilePath))
        {
            // Seeds an empty JSON object when the file is missing; the full write below overwrites
            // it anyway.
            File.WriteAllText(jsonFilePath, "{}");
        }

        var jsonSettings = new Dictionary<string, object>
        {
            { "ConnectionStrings",new Dictionary<string, string>{ { "Default", EncryptionHelper.EncryptAES(GetConnection()) } } },
            { "DatabaseType", SelectedDatabaseType.ToString() }
        };

        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(jsonFilePath, JsonSerializer.Serialize(jsonSettings, options));
    }

    public async Task UploadFile(IBrowserFile file)
    {
        try
        {
            // Reads at most 512000 bytes; a larger file makes OpenReadStream throw, which ends in
            // the error snackbar.
            using var stream = file.OpenReadStream(512000);
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            string data = System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
            // The parsed settings are assigned before validation, so even a file reported as
            // invalid replaces the current security settings.
            InforSecurity = JsonSerializer.Deserialize<SecuritySettings>(data);
            if (InforSecurity?.InforUrl != null && InforSecurity?.ClientSecret != null)
            {
                _SnackbarService.Add("Success", Severity.Success);
                return;
            }
            _SnackbarService.Add($"{L["Failed"]}: {L["File invalid"]}", Severity.Error);
        }
        catch (Exception ex)
        {
            _SnackbarService.Add($"{L["Failed"]}: {ex.Message}", Severity.Error);
        }
    }

    #endregion General settings

    #region DataLake settings

    /// <summary>
    /// Null data lake values become empty strings and null security settings a new instance, so
    /// callers always get a complete Settings object.
    /// </summary>
    private Settings GetInforSettings()
    {
        return new Settings
        {
            DataLake = DataLake ?? "",
            DataCatalog = DataCatalog ?? "",
            SettingsInfor = InforSecurity ?? new(),
        };
    }

    public async Task ConnectDataLake()
    {
        try
        {
            _DlClient.Init(GetInforSettings());
            // With merge false the fetched schemas are discarded, so this only shows whether the
            // data lake answers with the entered settings.
            await LoadDataTables(_DlClient, merge: false);
            _SnackbarService.Add("Success", Severity.Success);
        }
        catch (Exception ex)
        {
            _SnackbarService.Add($"{L["Failed"]}: {ex.Message}", Severity.Warning);
        }
    }

    public async Task ApplyDataLake()
    {
        try
        {
            // Saving comes first; if the table load then fails, the settings stay saved but
            // IsDataLakeConfigured is not set.
            await _DataContext.SaveSettings(GetInforSettings());
            _DlClient.Init(GetInforSettings());
            await LoadDataTables(_DlClient, merge: true);
            _ServicesState.IsDataLakeConfigured = true;
            _SnackbarService.Add("Saved", Severity.Success);
        }
        catch (Exception ex)
        {
            _SnackbarService.Add($"{L["Failed"]}: {ex.Message}", Severity.Warning);
        }
    }

    /// <summary>
    /// Turns the data lake schema names into DataTable entries. Without merge, nothing is kept, so
    /// the call only proves the request works.
    /// </summary>
    private async Task LoadDataTables(IDataLakeClient client, bool merge = true)
    {
        var data = await client.GetAvailabeSchemas(GetInforSettings());

        var tables = data?.Select(c => new DataTable { Name = c }).ToArray() ?? [];
        if (merge)
        {
            // On first use the list is seeded from the tables stored in the database.
            DataTables = DataTables ?? await _DataContext.GetDataTables();
            // Any existing table whose name the data lake no longer returns is marked Deleted; one
            // that is returned again is cleared.
            DataTables.ToList().ForEach(st => st.Deleted = !tables.Any(dt => st.Name == dt.Name));
            // A deleted table is dropped only when it has no active sync and no created data or
            // audit table. UnionBy keeps existing entries first, so stored settings win over the
            // fresh ones. Example: stored A (active) and B (idle), data lake returns A and C,
            // giving [A, C] with A's settings kept.
            DataTables = [.. DataTables
                .Except(DataTables
                    .Where(st => st.Deleted && !st.ActivateAuditdata && !st.ActivateTabledata && !st.DataTableCreated && !st.AuditTableCreated))
                .UnionBy(tables, st => st.Name)
                .OrderBy(st => st.Name)];
        }
    }

    /// <summary>
    /// Public wrapper that refreshes and merges the table list, showing failures as a warning
    /// instead of throwing.
    /// </summary>
    public async Task LoadDataTables()
    {
        try
        {
            await LoadDataTables(_DlClient, merge: true);
        }
        catch (Exception ex)
        {
            _SnackbarService.Add($"{L["Failed"]}: {ex.Message}", Severity.Warning);
        }
    }

    public async Task ApplyDataTables()
    {
        // Remembered so the finally block resumes the service only if this method paused it.
        bool isPaused = _ServicesState.IsServicePaused;

        try
        {
            if (!isPaused)
                await _DataLakeService.SetServiceState(true, true);

            var dbTables = await _DataContext.GetDataTables();
            // ToArray forces the Join to run; for each table present both in the database and in
            // the edited list, it copies the stored DataRead value onto the edited one so saving
            // keeps it.
            dbTables
                .Join(DataTables ?? [], l => l.Name, r => r.Name, (l, r) => { r.DataRead = l.DataRead; return true; }).ToArray();

            _Logger.Log(LogLevel.None, "Settings changed:\n{Settings}", JsonSerializer.Serialize(dbTables.Where(c => c.ActivateAuditdata || c.ActivateTabledata)));
            // An empty or null list is never saved.
            if (DataTables?.Length > 0)
            {
                await _DataContext.SaveDataTables(DataTables!);
            }

            CancellationTokenSource tokenSource = new();
            // Runs schema processing with a token source that is not cancelled here.
            await _DataLakeService.ProcessSchema(tokenSource.Token);
            _SnackbarService.Add("Saved", Severity.Success);
        }
        catch (Exception ex)
        {
            _SnackbarService.Add($"{L["Failed"]}: {ex.Message}", Severity.Warning);
        }
        finally
        {
            if (!isPaused)
                await _DataLakeService.SetServiceState(false, true);
        }
    }

    /// <summary>
    /// Opens the column exclusion dialog for one table, with its schema loaded from the data lake
    /// (an empty schema when none comes back).
    /// </summary>
    public async Task StartExcludeSelection(DataTable table)
    {
        var options = new DialogOptions { CloseOnEscapeKey = true };
        var parameters = new DialogParameters<ColumnExclusionDialog>
        {
            { x => x.DataTable, table },
            { x => x.TableEntity, new TableEntity(table, await _DlClient.LoadSchema(table.Name) ?? new(), true) }
        };

        var dialog = await _DialogService.ShowAsync<ColumnExclusionDialog>(null, parameters, options);
        var result = await dialog.Result;

        // Only a confirmed dialog changes the excludes; data that is not a string array clears
        // them. The change stays on the passed table in memory.
        if (result?.Canceled == false)
        {
            table.AuditdataExcludes = (result.Data as string[]) ?? [];
        }
    }

    public async Task DeleteDataLakeFiles(DataTable table)
    {
        // Refused while either sync is active, so files are not deleted under a running sync.
        if (table.ActivateAuditdata || table.ActivateTabledata)
        {
            _SnackbarService.Add(L["ValidationInaktiveSync"], Severity.Error);
            return;
        }
        var delete = await ConfirmDelete(L["WarningDataLakeDeletion"]);
        if (!delete)
        {
            return;
        }

        // Uses the same pause and resume pattern as ApplyDataTables around the deletion.
        bool isPaused = _ServicesState.IsServicePaused;
        try
        {
            if (!isPaused)
                await _DataLakeService.SetServiceState(true, true);

            await _DataLakeService.DeleteDataLakeFiles(table);
            _SnackbarService.Add(L["Datalake Files dropped"], Severity.Success);
        }
        catch (Exception ex)
        {
            _SnackbarService.Add($"{L["Failed"]}: {ex.Message}", Severity.Error);
        }
        finally
        {
            if (!isPaused)
                await _DataLakeService.SetServiceState(false, true);
        }
    }

    public async Task DeleteDatatables(DataTable table)
    {
        // Same guard and confirmation as DeleteDataLakeFiles, but this drops the database tables
        // instead.
        if (table.ActivateAuditdata || table.ActivateTabledata)
        {
            _SnackbarService.Add(L["ValidationInaktiveSync"], Severity.Error);
            return;
        }
        var delete = await ConfirmDelete(L["WarningDatatableDeletion"]);
        if (!delete)
        {
            return;
        }

        bool isPaused = _ServicesState.IsServicePaused;
        try
        {
            if (!isPaused)
                await _DataLakeService.SetServiceState(true, true);

            await _DataContext.Clone().DropDataTable(table);
            _SnackbarService.Add(L["Datatables dropped"], Severity.Success);

        }
        catch (Exception ex)
        {
            _SnackbarService.Add($"{L["Failed"]}: {ex.Message}", Severity.Error);
        }
        finally
        {
            if (!isPaused)
                await _DataLakeService.SetServiceState(false, true);
        }
    }

    #endregion DataLake settings

    #region License

    public async Task ApplyLicense()
    {
        try
        {
            await _LicenseServer.ApplyLicense(LicenseKey);

            (License, ServicesState.IsLicenseValid, ServicesState.LicenseExpiration) = await _LicenseServer.GetLicense();
            SupportExpirationDatePassed = ServicesState.LicenseExpiration < DateTime.Now;
            _SnackbarService.Add("Saved", Severity.Success);
        }
        catch (Exception ex)
        {
            _SnackbarService.Add($"{L["Failed"]}: {ex.Message}", Severity.Warning);
        }
    }

    public async Task BuyLicense()
    {
        // Needs a company name or a company number (either is enough) and both acceptances before
        // any request is built.
        if (string.IsNullOrWhiteSpace(License.CompanyName) && string.IsNullOrWhiteSpace(License.CompanyNumber))
        {
            _SnackbarService.Add($"{L["Failed"]}: {L["Company name or number is empty"]}", Severity.Error);
            return;
        }
        if (License.AcceptLicense == false || License.AcceptMailings == false)
        {
            _SnackbarService.Add($"{L["Failed"]}: {L["License or mailings not accepted"]}", Severity.Error);
            return;
        }

        try
        {
            // Reuses the stored public key; if reading the keys throws, a new pair is created and
            // saved instead.
            License.PublicKey = (await _DataContext.GetKeys()).publicKey;
        }
        catch
        {
            var (publicKey, privateKey) = EncryptionHelper.CreateKeyPair();
            License.PublicKey = publicKey;
            await _DataContext.SetKeys(privateKey, publicKey);
        }

        // A bought license never expires; only support ends, 365 days from now in UTC.
        License.ExpirationDate = DateTime.MaxValue;
        License.SupportExpirationDate = DateTime.UtcNow.AddDays(365);

        LicenseInformation = await _LicenseServer.GetNecassaryLicenseInformation(License);
        // The license request text is copied to the clipboard via the page's copyToClipboard
        // JavaScript function so the user can paste it into the mail.
        await _JsRuntime.InvokeAsync<string>("copyToClipboard", LicenseInformation);

        _SnackbarService.Add(
            (MarkupString)$"{L["LicMsg04"]} <a href='mailto:licensing@vendor.example?subject=jalmevio%20License%20Request&body=Please%20provide%20licensestring%20from%20gemdll%0a'>licensing@vendor.example</a>",
            Severity.Success,
            config =>
            {
                config.Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>";
                // Keeps the mail prompt open across page navigation.
                config.CloseAfterNavigation = false;
            }
        );
    }

    /// <summary>
    /// Same checks and key handling as BuyLicense, but for a trial license.
    /// </summary>
    public async Task RequestTempLicense()
    {
        if (string.IsNullOrWhiteSpace(License.CompanyName) && string.IsNullOrWhiteSpace(License.CompanyNumber))
        {
            _SnackbarService.Add($"{L["Failed"]}: {L["Company name or number is empty"]}", Severity.Error);
            return;
        }
        if (License.AcceptLicense == false || License.AcceptMailings == false)
        {
            _SnackbarService.Add($"{L["Failed"]}: {L["License or mailings not accepted"]}", Severity.Error);
            return;
        }

        try
        {
            License.PublicKey = (await _DataContext.GetKeys()).publicKey;
        }
        catch
        {
            var (publicKey, privateKey) = EncryptionHelper.CreateKeyPair();
            License.PublicKey = publicKey;
            await _DataContext.SetKeys(privateKey, publicKey);
        }

        // The trial license and its support both end 30 days from now in UTC.
        License.ExpirationDate = DateTime.UtcNow.AddDays(30);
        License.SupportExpirationDate = License.ExpirationDate;

        LicenseInformation = await _LicenseServer.GetNecassaryLicenseInformation(License);
        await _JsRuntime.InvokeAsync<string>("copyToClipboard", LicenseInformation);

        _SnackbarService.Add(
            (MarkupString)$"{L["LicMsg04"]} <a href='mailto:licensing@vendor.example?subject=jalmevio%20License%20Request&body=Please%20provide%20licensestring%20from%20gemdll%0a'>licensing@vendor.example</a>",
            Severity.Success,
            config =>
            {
                config.Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>";
                config.CloseAfterNavigation = false;
            }
        );
    }

    #endregion License

    private async Task<bool> ConfirmDelete(string message)
    {
        bool? result = await _DialogService.ShowMessageBox(
            L["dlgHeading"],
            message,
            yesText: L["dlgYes"], cancelText: L["dlgCancel"]);
        // A dismissed dialog returns null, which counts as not confirmed.
        return result ?? false;
    }
}
