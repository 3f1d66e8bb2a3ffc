using CService.Model.FileChangeDetectors;
using Ralvenor.ComTlsClient;

namespace CService.Service.CTasksHandlers;

/// <summary>
/// Used at start while the desktop program is open: the licence is checked at once and again on
/// each database change, until it answers or the time is up.
/// </summary>
internal class ReconnectServerWaiter
{
    private readonly TimeSpan _timeout;
    private readonly DatabaseChangeDetector _databaseChangeDetector;
    private readonly IComTlsClient _comTlsClient;

    public ReconnectServerWaiter(TimeSpan timeout, DatabaseChangeDetector databaseChangeDetector, IComTlsClient comTlsClient)
    {
        _timeout = timeout;
        _databaseChangeDetector = databaseChangeDetector;
        _comTlsClient = comTlsClient;
    }

    public void WaitAndConnect()
    {
        using var changed = new AutoResetEvent(false);
        void OnChanged() => changed.Set();
        _databaseChangeDetector.DatabaseChanged += OnChanged;
        try
        {
            var end = DateTime.Now + _timeout;
            _comTlsClient.CheckRegistration(false, false, "");
            while (_comTlsClient.GetMode() != 1)
            {
                var left = end - DateTime.Now;
                if (left <= TimeSpan.Zero || !changed.WaitOne(left)) return;
                _comTlsClient.CheckRegistration(false, false, "");
            }
        }
        finally
        {
            _databaseChangeDetector.DatabaseChanged -= OnChanged;
        }
    }
}
