using CService.Model.FileChangeDetectors;
using CService.Model.ServiceMonitor;
using CService.Model.Shared;
using NLog;
using Ralvenor.ComTlsClient;

namespace CService.Model.CTasksHandlers;

/// <summary>
/// The desktop program's cue to check the licence again: a check-registration task left in the
/// database (taken on the next database change) or a change of the service's status.
/// </summary>
public class ReconnectHandler : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly IComTlsClient _licence;
    private readonly DatabaseChangeDetector _detector;
    private readonly IServiceStatusMonitor _monitor;

    public ReconnectHandler(IComTlsClient licence, DatabaseChangeDetector detector, IServiceStatusMonitor monitor)
    {
        _licence = licence;
        _detector = detector;
        _monitor = monitor;
        _detector.DatabaseChanged += OnDatabaseChanged;
        _monitor.OnStatusChanged += Recheck;
    }

    public void Dispose()
    {
        _detector.DatabaseChanged -= OnDatabaseChanged;
        _monitor.OnStatusChanged -= Recheck;
    }

    private void OnDatabaseChanged()
    {
        if (CTaskManager.TakeCheckRegTasks()) Recheck();
    }

    private void Recheck()
    {
        Logger.Info("Licence checked again");
        _licence.CheckRegistration();
    }
}
