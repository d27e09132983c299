/*
 * Checks the program's own behaviour without the Data Lake, on a new AppFactory for each test. The
 * tests cover whether the next processing run reads the stored pause flag back, and whether the
 * status endpoint reports the shared services state. They check that stored Infor settings hide
 * their secrets yet read back equal. They check that only error entries reach the Logging table.
 * They also check that EncryptionHelper decrypts only its own output.
 */
using System.Net.Http.Json;
using System.Text.Json;
using jalmevio.BusinessLayer;
using jalmevio.Data;
using jalmevio.DataLayer;
using Microsoft.Extensions.Logging;

namespace jalmevio.Tests;

public class ProgramTests : IDisposable
{
    private readonly AppFactory _App = new();

    public void Dispose() => _App.Dispose();

    [Fact]
    public async Task PauseAndResumeAreStoredAndReadByTheNextRun()
    {
        // The state is read from the root provider and compared after each run, because the run
        // copies the stored pause flag into it.
        var state = _App.Services.GetService(typeof(IServicesState)) as IServicesState;

        await _App.Get<IDataLakeService>().SetServiceState(false, true);
        // The in-memory flag is set opposite to the stored value, so the assertion after the run
        // shows that the run took the value from the database.
        state!.IsServicePaused = true;
        await _App.Get<IDataLakeService>().StartProcessingAsync(CancellationToken.None);
        // A run that reaches the database also marks it as connected.
        Assert.True(state.IsDatabaseConnected);
        Assert.False(state.IsServicePaused);

        await _App.Get<IDataLakeService>().SetServiceState(true, true);
        state.IsServicePaused = false;
        await _App.Get<IDataLakeService>().StartProcessingAsync(CancellationToken.None);
        Assert.True(state.IsServicePaused);
    }

    [Fact]
    public async Task StatusAnswersTheServicesState()
    {
        var state = (IServicesState)_App.Services.GetService(typeof(IServicesState))!;
        // This is set by hand so the answer has to come from the shared state; the licence stays
        // invalid because LicenseServer.GetLicense reports no valid licence.
        state.IsDataLakeConfigured = true;

        var status = await _App.CreateClient().GetFromJsonAsync<JsonElement>("api/v1/Status");

        Assert.True(status.GetProperty("isDataLakeConfigured").GetBoolean());
        Assert.False(status.GetProperty("isLicenseValid").GetBoolean());
        Assert.Equal(JsonValueKind.Object, status.GetProperty("syncInformation").ValueKind);
    }

    [Fact]
    public async Task InforSettingsAreStoredWithTheirSecretsEncrypted()
    {
        var settings = new Settings { SettingsInfor = new SecuritySettings { InforUrl = "http://127.0.0.1:1", TenantId = "T", ClientIdentity = "client", ClientSecret = "secret", UserName = "user", UserPassword = "password" } };
        await _App.Get<IDataContext>().SaveSettings(settings);

        // The raw rows are read so the check is on what is stored, not on what GetSettings
        // decrypts.
        var stored = _App.Query("select Name, Value from Settings where Name like 'Infor%'");
        Assert.Contains("InforUrl|http://127.0.0.1:1", stored);
        // None of the four secret values may appear in plain text, while InforUrl is stored as
        // given.
        Assert.DoesNotContain(stored, s => s.EndsWith("|password") || s.EndsWith("|secret") || s.EndsWith("|client") || s.EndsWith("|user"));
        var read = await _App.Get<IDataContext>().GetSettings();
        // Comparing the JSON of both objects checks every property at once, secrets included.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(read));
    }

    [Fact]
    public async Task LogEntriesLandInTheLoggingTableOnceTheDatabaseIsReachable()
    {
        // A run comes first so that the database logger has a reachable data context.
        await _App.Get<IDataLakeService>().StartProcessingAsync(CancellationToken.None);
        _App.Get<ILogger<ProgramTests>>().LogError("Something failed");
        // The warning is expected to be dropped, so only the error row is asserted.
        _App.Get<ILogger<ProgramTests>>().LogWarning("Below the stored level");

        List<string> rows = [];
        // The table is polled every 100 ms for up to 50 tries, about five seconds, because the row
        // may appear only after the log call returns.
        for (int i = 0; i < 50 && rows.Count == 0; i++, await Task.Delay(100))
            rows = _App.Query("select Module, Severity, Message from Logging");
        // The module column holds the logger category, which is the test class's full name.
        Assert.Equal([$"{typeof(ProgramTests).FullName}|Error|Something failed"], rows);
    }

    [Fact]
    public void OnlyTheProgramsOwnCipherTextIsDecrypted()
    {
        var encrypted = EncryptionHelper.EncryptAES("Data Source=app.db");
        Assert.Equal("Data Source=app.db", EncryptionHelper.DecryptAES(encrypted));
        // Encrypting the same text twice gives different output, so cipher texts can't be compared
        // to find equal values.
        Assert.NotEqual(encrypted, EncryptionHelper.EncryptAES("Data Source=app.db"));
        // Plain text passed to DecryptAES throws instead of coming back unchanged.
        Assert.ThrowsAny<Exception>(() => EncryptionHelper.DecryptAES("Data Source=app.db"));
    }
}
