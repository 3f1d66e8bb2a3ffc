/*
 * Polls the Windows service state on a timer and keeps the last result under a lock. Enable does
 * one check on the caller's thread before periodic checks start on timer threads.
 */
using NLog;
using RalvenorSetup.Model.Shared.Helpers;

namespace CService.Model.ServiceMonitor;

/// <summary>Watches the service PriledorService; OnStatusChanged is raised when a check finds another status than the one before.</summary>
public class ServiceStatusMonitor : IServiceStatusMonitor, IDisposable
{
    private const string ServiceName = "PriledorService";
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly object _sync = new();
    private readonly TimeSpan _interval;
    private readonly Timer _timer;
    private ServiceStatus? _status;

    public ServiceStatusMonitor(int seconds)
    {
        _interval = TimeSpan.FromSeconds(seconds);
        // The timer is created stopped; only Enable starts it.
        _timer = new Timer(Tick, null, Timeout.Infinite, Timeout.Infinite);
    }

    public event Action OnStatusChanged;

    public void Enable()
    {
        ExecuteCheck();
        // The first periodic check comes one interval later, since Enable has just checked.
        _timer.Change(_interval, _interval);
    }

    public ServiceStatus GetCurrentStatus()
    {
        // Until the first check, the service is reported as NotInstalled.
        lock (_sync) return _status ?? ServiceStatus.NotInstalled;
    }

    /// <summary>The first check only sets the status.</summary>
    public void ExecuteCheck()
    {
        var service = WinServiceHelper.GetService(ServiceName);
        var status = service == null ? ServiceStatus.NotInstalled : service.Running ? ServiceStatus.Running : ServiceStatus.Inactive;
        bool changed;
        lock (_sync)
        {
            changed = _status != null && _status != status;
            _status = status;
        }
        // The event is raised after the lock is released, so handlers do not run while holding it.
        if (changed) OnStatusChanged?.Invoke();
    }

    public void Dispose() => _timer.Dispose();

    private void Tick(object state)
    {
        try
        {
            // Exceptions are logged here so that a failing check on a timer thread does not take
            // down the process.
            ExecuteCheck();
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}
