namespace CService.Model.ServiceMonitor;

/// <summary>The service's own monitor: always Running, never raises OnStatusChanged.</summary>
public class ServiceStatusMonitorFake : IServiceStatusMonitor
{
    public event Action OnStatusChanged
    {
        add { }
        remove { }
    }

    public void Enable() { }

    public ServiceStatus GetCurrentStatus() => ServiceStatus.Running;

    public void ExecuteCheck() { }
}
