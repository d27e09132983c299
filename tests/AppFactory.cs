/*
 * Hosts the whole program in memory for tests, pointed at a fresh SQLite file in its own temp
 * folder. It drops the DataProcessingService registration, so no timed run competes with a test.
 * It also puts in a JS runtime that records calls and a navigation manager already on the settings
 * page. Tests reach services through Get, each in a new scope, and read the database directly
 * through Query. Dispose clears the logger's static data context and SQLite's pools before it
 * deletes the folder.
 */
using jalmevio.BusinessLayer;
using jalmevio.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jalmevio.Tests;

/// <summary>
/// The program as Program joins it, on an SQLite database in a temp folder, without its timed background run.
/// </summary>
public class AppFactory(bool configured = true) : WebApplicationFactory<Program>
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("jalmevio-test").FullName;
    public string ConnectionString => $"Data Source={Path.Combine(Folder, "app.db")}";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // With configured false the program gets no database settings from here, so a test can
        // choose one itself through the Settings page.
        if (configured)
            builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DatabaseType"] = "MSSQLLite",
                ["ConnectionStrings:Default"] = ConnectionString,
            }));
        builder.ConfigureTestServices(services =>
        {
            // Single throws unless exactly one descriptor has this implementation type, so a
            // changed registration stops the host from being built instead of leaving the
            // background run in place.
            services.Remove(services.Single(d => d.ImplementationType == typeof(DataProcessingService)));
            services.AddScoped<IJSRuntime, RecordingJSRuntime>();
            services.AddScoped<NavigationManager, CircuitNavigationManager>();
        });
    }

    /// <summary>A service from a new scope, as a page or a background run gets it.</summary>
    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public List<string> Query(string sql)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "" : reader.GetValue(i).ToString())));
        return rows;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The logger's data context is static, so it is cleared for the next factory. Pooled
        // SQLite connections can keep the file open, and clearing the pools lets the folder be
        // deleted.
        DatabaseLogger.DataContext = null;
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
    }
}

/// <summary>
/// The browser's side of the JS calls: records them.
/// </summary>
public class RecordingJSRuntime : IJSRuntime
{
    public List<(string Identifier, object?[]? Args)> Calls { get; } = [];

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
    {
        Calls.Add((identifier, args));
        // Every call answers the type's default, so a caller that reads a result gets null or
        // zero.
        return ValueTask.FromResult(default(TValue)!);
    }

    /// <summary>
    /// Calls with a cancellation token are recorded the same way, and the token is ignored.
    /// </summary>
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<TValue>(identifier, args);
}

/// <summary>
/// The navigation of a circuit that has opened the Settings page.
/// </summary>
public class CircuitNavigationManager : NavigationManager
{
    public CircuitNavigationManager() => Initialize("http://127.0.0.1/", "http://127.0.0.1/settings");
}
