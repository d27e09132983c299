/*
 * Drives the Settings page's view model the way a circuit does, with the Data Lake served by
 * IonStandIn and the app on SQLite. Open builds the view model in its own scope and hooks the
 * dialog service so every dialog is dismissed at once with a chosen result. This lets confirmation
 * and column-picking dialogs run without a user, and the tests then check snackbars and recorded
 * JS calls. ConnectDataLake uploads the sample .ionapi file, rewritten to the served address, and
 * applies it; several tests start from that state. The tests cover choosing a database,
 * configuring the Data Lake, activating tables, deleting files and tables, and the licence request
 * and key.
 */
using System.Text;
using System.Text.Json;
using jalmevio.BusinessLayer;
using jalmevio.Components.ViewModel;
using jalmevio.Data;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;

namespace jalmevio.Tests;

public class SettingsTests : IAsyncLifetime
{
    /// <summary>
    /// This field isn't readonly because one test throws the factory away and starts an
    /// unconfigured one.
    /// </summary>
    private AppFactory _App = new();
    private IonStandIn _Ion = null!;

    public async Task InitializeAsync() => _Ion = await IonStandIn.Start(_App.Folder);

    public async Task DisposeAsync()
    {
        // The Data Lake server is stopped first, since its data sits in the folder that disposing
        // the app deletes.
        await _Ion.DisposeAsync();
        _App.Dispose();
    }

    /// <summary>The Settings page's view model as a circuit gets it; dialogs are answered with the given result.</summary>
    private async Task<(SettingsViewModel Page, ISnackbar Snackbar, RecordingJSRuntime Js)> Open(DialogResult? answer = null)
    {
        // All services below come from this one scope, as they would for one circuit.
        var services = _App.Services.CreateScope().ServiceProvider;
        services.GetRequiredService<IDialogService>().DialogInstanceAddedAsync += reference =>
        {
            // Without an answer, every dialog is confirmed with Ok(true); tests pass Cancel or a
            // column list instead.
            reference.Dismiss(answer ?? DialogResult.Ok(true));
            return Task.CompletedTask;
        };
        var page = services.GetRequiredService<SettingsViewModel>();
        // The initializer is called directly, as Blazor does when the component starts.
        await page.OnInitializedAsync();
        return (page, services.GetRequiredService<ISnackbar>(), (RecordingJSRuntime)services.GetRequiredService<IJSRuntime>());
    }

    /// <summary>
    /// A snackbar without a message counts as an empty string so the arrays compare.
    /// </summary>
    private static string[] Messages(ISnackbar snackbar) => snackbar.ShownSnackbars.Select(s => s.Message ?? "").ToArray();

    private async Task<SettingsViewModel> ConnectDataLake()
    {
        var (page, _, _) = await Open();
        // The sample file's fixed address is replaced by the served one so the page talks to this
        // instance.
        var ionapi = File.ReadAllText(Directory.GetFiles(_Ion.DataFolder, "*.ionapi").Single()).Replace("http://127.0.0.1:5100", _Ion.Url);
        await page.UploadFile(new UploadedFile(ionapi));
        await page.ApplyDataLake();
        return page;
    }

    [Fact]
    public async Task ApplyPreparesANewSQLiteDatabaseAndReloadsThePage()
    {
        // This test needs an app without database settings, so the configured factory from the
        // constructor and its Data Lake are replaced.
        await _Ion.DisposeAsync();
        _App.Dispose();
        _App = new AppFactory(configured: false);
        _Ion = await IonStandIn.Start(_App.Folder);
        // The settings file lies outside the temp folder, so its earlier contents are saved here
        // and put back afterwards.
        var file = Path.Combine(SettingsViewModel.DbSettingsFolder, "dbsettings.json");
        var before = File.Exists(file) ? File.ReadAllBytes(file) : null;
        // This finds the highest of the file's folder and its two parents that doesn't exist yet,
        // so the finally block can remove what Apply creates. For example, if the folder and its
        // parent are missing but the grandparent exists, the parent is picked.
        var createdFolder = Enumerable.Range(0, 3).Select(up => Path.GetFullPath(Path.Combine(SettingsViewModel.DbSettingsFolder, string.Concat(Enumerable.Repeat("../", up)))))
            .LastOrDefault(folder => !Directory.Exists(folder));
        try
        {
            var (page, snackbar, js) = await Open();
            page.SelectedDatabaseType = enmDBType.MSSQLLite;
            page.Other = _App.ConnectionString;

            // Apply is expected to write the settings file, prepare the new database and ask the
            // browser to reload, all without a snackbar.
            await page.Apply();

            Assert.Empty(Messages(snackbar));
            Assert.Equal("reloadPage", js.Calls.Single().Identifier);
            // A version row in Settings shows that the schema was created in the new file.
            Assert.Contains("Version|0.1", _App.Query("select Name, Value from Settings"));
            var written = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(file));
            Assert.Equal("MSSQLLite", written.GetProperty("DatabaseType").GetString());
            // The connection string is written encrypted, so it is compared after decrypting.
            Assert.Equal(_App.ConnectionString, EncryptionHelper.DecryptAES(written.GetProperty("ConnectionStrings").GetProperty("Default").GetString()!));

            // Switching to another file and back checks that the page then reports the database
            // last applied.
            page.Other = $"Data Source={Path.Combine(_App.Folder, "other.db")}";
            await page.Apply();
            page.Other = _App.ConnectionString;
            await page.Apply();
            await page.OnInitializedAsync();
            Assert.Equal(_App.ConnectionString, page.Other, ignoreCase: true);
        }
        finally
        {
            // This restores the earlier file if there was one, otherwise removes the folder tree
            // the test made, otherwise deletes just the file.
            if (before != null)
                File.WriteAllBytes(file, before);
            else if (createdFolder != null)
                Directory.Delete(createdFolder, true);
            else if (File.Exists(file))
                File.Delete(file);
        }
    }

    [Fact]
    public async Task ThePageShowsTheDatabaseInUse()
    {
        var (page, _, _) = await Open();

        // With the configured factory, the page reads the database type and connection string from
        // the running configuration.
        Assert.Equal(enmDBType.MSSQLLite, page.SelectedDatabaseType);
        Assert.Equal(_App.ConnectionString, page.Other, ignoreCase: true);
    }

    [Fact]
    public async Task TheIonapiFileConfiguresTheDataLake()
    {
        var page = await ConnectDataLake();

        Assert.True(page.ServicesState.IsDataLakeConfigured);
        // The listed tables are those of the sample catalog, in this order.
        Assert.Equal(["LN_tcibd001", "LN_tcmcs003"], page.DataTables!.Select(t => t.Name));
        Assert.Equal(_Ion.Url, (await _App.Get<IDataContext>().GetSettings()).SettingsInfor.InforUrl);
    }

    [Fact]
    public async Task ActivatedTablesWithExcludedColumnsGetTheirSQLTables()
    {
        await ConnectDataLake();
        // The dialog answer plays the column picker returning dsca as the column to exclude.
        var (page, snackbar, _) = await Open(DialogResult.Ok(new[] { "dsca" }));
        await page.LoadDataTables();
        var items = page.DataTables!.Single(t => t.Name == "LN_tcibd001");
        items.ActivateAuditdata = true;

        // The search matches without regard to case: MCS finds LN_tcmcs003.
        page.TableSearch = "MCS";
        Assert.Equal(["LN_tcmcs003"], page.DataTables!.Where(page.TableFilter).Select(t => t.Name));
        page.TableSearch = "";
        // With the selected filter on, only tables with something activated remain, and tcibd001
        // has its audit data on.
        page.TableFilterSelected = true;
        Assert.Equal(["LN_tcibd001"], page.DataTables!.Where(page.TableFilter).Select(t => t.Name));

        // The exclude selection stores the dialog's columns on the item, and the Apply that
        // follows saves them.
        await page.StartExcludeSelection(items);
        await page.ApplyDataTables();

        Assert.Equal(["Saved"], Messages(snackbar));
        Assert.Equal(["dsca"], items.AuditdataExcludes);
        // The audit table is built without the excluded column but keeps the others.
        var columns = _App.Query("select name from pragma_table_info('TD_LN_tcibd001_Archive')");
        Assert.Contains("item", columns);
        Assert.DoesNotContain("dsca", columns);
    }

    [Fact]
    public async Task FilesAndTablesOfAnActiveTableAreKeptAndAnInactiveTablesGoAfterConfirming()
    {
        await ConnectDataLake();
        var (page, snackbar, _) = await Open();
        await page.LoadDataTables();
        var items = page.DataTables!.Single(t => t.Name == "LN_tcibd001");
        // The table is activated and saved first, so the delete calls below meet an active table.
        items.ActivateTabledata = true;
        await page.ApplyDataTables();

        await page.DeleteDataLakeFiles(items);
        await page.DeleteDatatables(items);

        // Both deletes are refused while table data is active: the Data Lake keeps its two
        // documents and the SQL table stays.
        Assert.Contains("Deactivate the table data and the audit data of this table first.", Messages(snackbar));
        Assert.Equal(2, _Ion.Documents("LN_tcibd001").Length);
        Assert.Single(_App.Query("select name from sqlite_master where name = 'TD_LN_tcibd001'"));

        // The table is deactivated only in memory; the cancelled page shows that a refused
        // confirmation deletes nothing.
        items.ActivateTabledata = false;
        var (cancelled, _, _) = await Open(DialogResult.Cancel());
        await cancelled.DeleteDataLakeFiles(items);
        Assert.Equal(2, _Ion.Documents("LN_tcibd001").Length);

        // This time the deletes are confirmed with the default Ok(true) answer.
        await page.DeleteDataLakeFiles(items);
        await page.DeleteDatatables(items);

        Assert.Empty(_Ion.Documents("LN_tcibd001"));
        // The like pattern also catches the _Archive table.
        Assert.Empty(_App.Query("select name from sqlite_master where name like 'TD_LN_tcibd001%'"));
        Assert.Contains("Datatables dropped", Messages(snackbar));
    }

    [Fact]
    public async Task ReloadingTheTablesKeepsTablesThatStillHaveData()
    {
        await ConnectDataLake();
        // LN_gone has a created table but isn't in the Data Lake, while LN_unused has neither.
        await _App.Get<IDataContext>().SaveDataTables([new DataTable { Name = "LN_gone", DataTableCreated = true }, new DataTable { Name = "LN_unused" }]);
        var (page, _, _) = await Open();

        await page.LoadDataTables();

        Assert.Equal(["LN_gone", "LN_tcibd001", "LN_tcmcs003"], page.DataTables!.Select(t => t.Name));
        // A table that still has its SQL table is kept and marked deleted, while one without data
        // is dropped from the list.
        Assert.Equal([true, false, false], page.DataTables!.Select(t => t.Deleted));
    }

    [Fact]
    public async Task ALicenseRequestNeedsTheCompanyAndBothAcceptances()
    {
        var (page, snackbar, js) = await Open();

        // Each step adds one requirement: first nothing, then the company and the licence
        // acceptance, then the mailings. The first two snackbars are therefore the two failures.
        await page.BuyLicense();
        page.License.CompanyName = "ACME";
        page.License.AcceptLicense = true;
        await page.RequestTempLicense();
        page.License.AcceptMailings = true;
        await page.RequestTempLicense();

        Assert.Equal(["Failed: Company name or number is empty", "Failed: License or mailings not accepted"], Messages(snackbar)[..2]);
        Assert.Equal(Severity.Success, snackbar.ShownSnackbars.Last().Severity);
        // The request text is copied to the clipboard through JS.
        Assert.Equal(page.LicenseInformation, js.Calls.Single(c => c.Identifier == "copyToClipboard").Args!.Single());
        // LicenseServer builds the request as encrypted JSON with a license property, so
        // decrypting it reads the fields back.
        var request = JsonSerializer.Deserialize<JsonElement>(EncryptionHelper.DecryptForTORBELIX(page.LicenseInformation)).GetProperty("license");
        Assert.Equal("ACME", request.GetProperty("CompanyName").GetString());
        Assert.Equal((await _App.Get<IDataContext>().GetKeys()).publicKey, request.GetProperty("PublicKey").GetString());
        // The requested licence runs about thirty days, checked with a day either side.
        Assert.InRange(request.GetProperty("ExpirationDate").GetDateTime(), DateTime.UtcNow.AddDays(29), DateTime.UtcNow.AddDays(31));
    }

    [Fact]
    public async Task TheLicenseServerRefusesEveryKey()
    {
        var (page, snackbar, _) = await Open();
        page.LicenseKey = "any key";

        // LicenseServer throws on every key, and the page turns that into a single failure
        // snackbar.
        await page.ApplyLicense();

        Assert.StartsWith("Failed: ", Messages(snackbar).Single());
        Assert.False(page.ServicesState.IsLicenseValid);
    }

    /// <summary>
    /// An in-memory browser file; Size matches the UTF-8 bytes that OpenReadStream returns, and the
    /// size limit is ignored.
    /// </summary>
    private class UploadedFile(string content) : IBrowserFile
    {
        public string Name => "jalmevio.ionapi";
        public DateTimeOffset LastModified => DateTimeOffset.UtcNow;
        public long Size => Encoding.UTF8.GetByteCount(content);
        public string ContentType => "application/octet-stream";
        public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) => new MemoryStream(Encoding.UTF8.GetBytes(content));
    }
}
