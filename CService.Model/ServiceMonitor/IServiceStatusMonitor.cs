namespace CService.Model.ServiceMonitor;

/// <summary>The Windows service's state; Inactive means installed and stopped. The names are localization keys.</summary>
public enum ServiceStatus
{
    NotInstalled,
    Inactive,
    Running
}

public interface IServiceStatusMonitor
{
    /// <summary>May be raised on another thread.</summary>
    event Action OnStatusChanged;

    /// <summary>Checks at once, then every interval.</summary>
    void Enable();

    ServiceStatus GetCurrentStatus();

    void ExecuteCheck();
}
