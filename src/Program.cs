/*
 * Configures and starts the web app. An optional JSON settings file from the settings folder is
 * added to configuration, and services are registered. The database is upgraded once before any
 * request is served. Middleware, controllers, Swagger and interactive Razor components are then
 * mapped, and the host runs.
 */
using jalmevio.BusinessLayer;
using jalmevio.Components;
using jalmevio.Components.ViewModel;
using jalmevio.Data;
using jalmevio.DataLayer;
using jalmevio.Services;
using MudBlazor.Services;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
// Optional, so startup goes on when the file is absent; reloadOnChange picks up later edits.
builder.Configuration.AddJsonFile(Path.Combine(SettingsViewModel.DbSettingsFolder, "dbsettings.json"), optional: true, reloadOnChange: true);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddMudServices();
builder.Services.AddLocalization();
builder.Services.AddControllers();
builder.Services.AddSwaggerGen();

builder.Services.AddScoped<IDataContext, DataContext>();
builder.Services.AddHttpClient<IDataLakeClient, DataLakeClient>();
builder.Services.AddSingleton<IServicesState, ServicesState>();
builder.Services.AddSingleton<ILicenseServer, LicenseServer>();
builder.Services.AddScoped<IDataLakeService, DataLakeService>();
builder.Services.AddTransient<HomeViewModel>();
builder.Services.AddTransient<LicenseViewModel>();
builder.Services.AddTransient<SettingsViewModel>();
builder.Services.AddHostedService<DataProcessingService>();
builder.Services.AddSingleton<ILoggerProvider, DatabaseLoggerProvider>();

var app = builder.Build();

try
{
    // Constructed directly, with constructor arguments taken from app.Services, and disposed once
    // the upgrade finishes.
    using var dataContext = ActivatorUtilities.CreateInstance<DataContext>(app.Services);
    await dataContext.Upgrade();
}
catch (Exception ex)
{
    // A failed upgrade is only logged; the app still starts.
    app.Logger.LogError(ex, "The database could not be upgraded");
}

app.UseRequestLocalization();
app.UseStaticFiles();
app.UseAntiforgery();
app.UseSwagger();
app.UseSwaggerUI();
app.MapControllers();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

public partial class Program;
