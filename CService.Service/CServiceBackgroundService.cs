/*
 * Runs the scheduling service inside the .NET generic host. ExecuteAsync builds a
 * CServiceMainService from the injected registration client, change detector and settings factory,
 * then starts it. StopAsync stops that instance before letting the base class finish. The stop
 * callback given to the main service asks the host to stop, so the main service can end the
 * process through this same StopAsync path.
 */
using CService.Model;
using CService.Model.FileChangeDetectors;
using CService.Model.Shared;
using Ralvenor.ComTlsClient;
using NLog;
using static CService.Model.Shared.CServiceCommonInfo;

namespace CService.Service;

internal class CServiceBackgroundService: Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// Stays null until ExecuteAsync runs, so StopAsync checks it in case the host stops before
    /// execution begins.
    /// </summary>
    private CServiceMainService? _mainService;

    private readonly IComTlsClient _comTlsClient;
    private readonly DatabaseChangeDetector _databaseChangeDetector;
    private readonly Func<Settings> _getSettingsFunc;
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime _hostApplicationLifetime;

    readonly Logger logger = LogManager.GetCurrentClassLogger();

    public CServiceBackgroundService(
        DatabaseChangeDetector databaseChangeDetector,
        IComTlsClient comTlsClient,
        Func<Settings> getSettingsFunc,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime hostApplicationLifetime
    )
    {
        _databaseChangeDetector = databaseChangeDetector;
        _comTlsClient = comTlsClient;
        _getSettingsFunc = getSettingsFunc;
        _hostApplicationLifetime = hostApplicationLifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Wrapping StopApplication in Task.Run makes the callback return at once without
            // waiting for the host to shut down.
            _mainService = new CServiceMainService(_comTlsClient, _databaseChangeDetector, _getSettingsFunc, () => Task.Run(() => _hostApplicationLifetime.StopApplication()));
            await _mainService.Start();
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends execution quietly; any other failure is logged and the process
            // exits with code 1.
            return;
        }
        catch (Exception e)
        {
            logger.Error(e, "{Message}", e.Message);
            Environment.Exit(1);
        }
    }

    public async override Task StopAsync(CancellationToken cancellationToken)
    {
        logger.Info("Stopping...");
        if (_mainService != null) await _mainService.Stop();

        // This runs only after the main service has stopped, so the task is written once the
        // timers are gone.
        if (IsUIOpened()) CTaskManager.WriteCheckRegTask();

        await base.StopAsync(cancellationToken);
    }
}
