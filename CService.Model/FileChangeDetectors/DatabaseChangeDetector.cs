using CService.Model.DAL;
using Microsoft.Data.Sqlite;
using NLog;

namespace CService.Model.FileChangeDetectors;

/// <summary>
/// Polls PRAGMA data_version on its own connection and raises DatabaseChanged when any other
/// connection, of this process or another, has committed since the last poll.
/// </summary>
public class DatabaseChangeDetector : IDisposable
{
    private const int IntervalMs = 500;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly object _sync = new();
    private readonly SqliteConnection _connection;
    private readonly SqliteCommand _versionCommand;
    private readonly Timer _timer;
    private long _version;
    private bool _disposed;

    public DatabaseChangeDetector(string dataSource)
    {
        _connection = Db.Open(dataSource);
        _versionCommand = _connection.Command("PRAGMA data_version");
        // The starting version is read now, so commits made before construction raise nothing.
        _version = (long)_versionCommand.ExecuteScalar();
        _timer = new Timer(Tick, null, IntervalMs, Timeout.Infinite);
    }

    public event Action DatabaseChanged;

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _timer.Dispose();
            _connection.Dispose();
        }
    }

    private void Tick(object state)
    {
        try
        {
            // An exception from the query or from any handler is logged, and polling goes on.
            if (HasChanged()) DatabaseChanged?.Invoke();
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        lock (_sync)
        {
            // Checking _disposed under the lock keeps a disposed timer from being re-armed.
            if (!_disposed) _timer.Change(IntervalMs, Timeout.Infinite);
        }
    }

    private bool HasChanged()
    {
        lock (_sync)
        {
            if (_disposed) return false;
            var version = (long)_versionCommand.ExecuteScalar();
            if (version == _version) return false;
            _version = version;
            return true;
        }
    }
}
