/*
 * Hosted background loop that waits ten seconds, then runs IDataLakeService processing roughly
 * once a minute until the host stops. Each pass resolves the service from a fresh DI scope, and
 * any exception is written to the console instead of ending the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using jalmevio.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace jalmevio.Services;

public class DataProcessingService : BackgroundService
{
    private readonly IServiceProvider _ServiceProvider;
    private bool _FirstRun = true;

    public DataProcessingService(IServiceProvider serviceProvider)
    {
        _ServiceProvider = serviceProvider;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_FirstRun)
        {
            await Task.Delay(10000, stoppingToken);
        }

        _FirstRun = false;

        Console.WriteLine("Hintergrunddienst gestartet...");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope per pass lets scoped dependencies be disposed after each run.
                using var scope = _ServiceProvider.CreateScope();
                var dataSyncer = scope.ServiceProvider.GetRequiredService<IDataLakeService>();
                await dataSyncer.StartProcessingAsync(stoppingToken);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Fehler bei der Verarbeitung der Daten: {e.Message}");
            }

            // Cancellation during either delay throws OperationCanceledException outside the try,
            // which ends ExecuteAsync; the host treats that as a normal stop.
            await Task.Delay(60000, stoppingToken);
        }
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        Console.WriteLine("Hintergrunddienst wird gestoppt...");
        return base.StopAsync(cancellationToken);
    }
}
