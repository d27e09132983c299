using System.Text.Json;
using jalmevio.Data;
using Microsoft.AspNetCore.Builder;

namespace jalmevio.Tests;

/// <summary>
/// The Infor ION stand-in on a free loopback port, serving a copy of its sample data.
/// </summary>
public sealed class IonStandIn : IAsyncDisposable
{
    private readonly WebApplication _Server;
    public string DataFolder { get; }
    public string Url { get; }

    private IonStandIn(WebApplication server, string dataFolder)
    {
        _Server = server;
        DataFolder = dataFolder;
        // Read only after StartAsync, when the URL holds the real port and not 0.
        Url = server.Urls.First();
    }

    public static async Task<IonStandIn> Start(string folder)
    {
        var dataFolder = Path.Combine(folder, "ion");
        // Four levels up from bin/<configuration>/<framework> is the repository root.
        var sample = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/InforIon/sample");
        // The server deletes files, so it runs on a copy and the sample stays whole. File.Copy
        // throws if a file is already there, so call Start once per folder.
        foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dataFolder, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var server = InforIon.IonServer.Create(dataFolder, "http://127.0.0.1:0");
        await server.StartAsync();
        return new IonStandIn(server, dataFolder);
    }

    /// <summary>The Data Lake settings from the sample .ionapi file, as the Settings page uploads them, pointed at this stand-in.</summary>
    public Settings Settings(string? password = null)
    {
        // The sample file points at the default port 5100. This swaps in the port actually bound.
        var ionapi = File.ReadAllText(Directory.GetFiles(DataFolder, "*.ionapi").Single()).Replace("http://127.0.0.1:5100", Url);
        var security = JsonSerializer.Deserialize<SecuritySettings>(ionapi)!;
        // Null keeps the file's password.
        security.UserPassword = password ?? security.UserPassword;
        return new Settings { SettingsInfor = security };
    }

    public string[] Documents(string table) => Directory.GetFiles(Path.Combine(DataFolder, "lake", table)).Select(Path.GetFileName).ToArray()!;

    public async ValueTask DisposeAsync() => await _Server.DisposeAsync();
}
