/*
 * Drives scheduled runs. A one-shot timer is re-armed after each tick, so ticks never overlap.
 * Each tick looks at the window since the previous tick and hands every due item to a pool task,
 * which records a Run and executes ScheduleMainRunner. Nothing fires until Start is called.
 * Dispose and the re-arm share one lock, so no tick re-arms a disposed timer.
 */
using CService.Model.Enums;
using CService.Model.Schedule.Runners;
using CService.Model.ServiceMonitor;
using CService.Model.Shared;
using CService.Model.Shared.Schedule;
using NLog;
using Ralvenor.ComTlsClient;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.LogJournals;
using RalvenorSetup.Model.Shared.LogJournals.Containers;
using RalvenorSetup.Model.Shared.UIInteraction;

namespace CService.Model.Schedule.Timers;

/// <summary>
/// Each tick fires the active items with a due time after the previous tick and not after this one
/// (nothing from before Start), each on a pool thread and never twice at once. A firing writes a Run,
/// checks the licence (refused: the run ends Failed "Not registered" with a journal row) and runs
/// ScheduleMainRunner, ending the run Succeed, or Failed with the exception's message.
/// </summary>
public class ScheduleListTimer : IDisposable
{
    /// <summary>
    /// This is the wait from the end of one tick to the start of the next, not a fixed period,
    /// because each tick re-arms the timer itself.
    /// </summary>
    private const int TickMs = 1000;
    private const string NotRegistered = "Not registered";
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly bool _isService;
    private readonly ScheduleList _list;
    private readonly Func<ProgramList> _loadPrograms;
    private readonly IWindowManager _windowManager;
    private readonly ILogJournalContainerDb _journal;
    private readonly Func<Settings> _getSettings;
    private readonly IServiceStatusMonitor _statusMonitor;
    private readonly IComTlsClient _licence;
    /// <summary>
    /// Guards _timer and _disposed, so Dispose cannot slip between the disposed check and the
    /// re-arm in Tick.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Ids of items whose pool task has not finished. Fire adds an id and the task's finally
    /// removes it, always while locking the set itself.
    /// </summary>
    private readonly HashSet<long> _running = new();
    private Timer _timer;
    /// <summary>
    /// The end of the previous window. After Start, only Tick reads and writes it, and ticks never
    /// run at the same time.
    /// </summary>
    private DateTime _lastTick;
    private bool _yieldToRunningService;
    private bool _disposed;

    public ScheduleListTimer(bool isService, ScheduleList list, Func<ProgramList> loadPrograms, IWindowManager windowManager,
        ILogJournalContainerDb journal, Func<Settings> getSettings, IServiceStatusMonitor statusMonitor, IComTlsClient licence)
    {
        _isService = isService;
        _list = list;
        _loadPrograms = loadPrograms;
        _windowManager = windowManager;
        _journal = journal;
        _getSettings = getSettings;
        _statusMonitor = statusMonitor;
        _licence = licence;
    }

    /// <summary>yieldToRunningService: fire nothing while the service status is Running (the desktop program's timer).</summary>
    public void Start(bool yieldToRunningService = true)
    {
        lock (_sync)
        {
            _yieldToRunningService = yieldToRunningService;
            // Starting the window at now is what keeps due times from before Start from ever
            // firing.
            _lastTick = DateTime.Now;
            // A period of Infinite makes this a single shot; Tick schedules the next one when it
            // ends.
            _timer = new Timer(Tick, null, TickMs, Timeout.Infinite);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            // _timer is still null when Start was never called.
            _timer?.Dispose();
        }
    }

    private void Tick(object state)
    {
        try
        {
            var now = DateTime.Now;
            var last = _lastTick;
            // The window moves on even when firing is skipped below, so due times that pass while
            // yielding to the service are dropped rather than caught up later.
            _lastTick = now;
            if (!_yieldToRunningService || _statusMonitor.GetCurrentStatus() != ServiceStatus.Running)
            {
                foreach (var item in _list.GetSafe().Where(m => m.IsActive && IsDue(m.SchedulePeriod, last, now)))
                    Fire(item);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        // This sits outside the try, so the timer is re-armed even after a tick threw.
        lock (_sync)
        {
            if (!_disposed) _timer.Change(TickMs, Timeout.Infinite);
        }
    }

    private static bool IsDue(SchedulePeriod period, DateTime after, DateTime until)
    {
        // Each calendar day the window touches is asked for its due times. A window from
        // 23:59:59.5 to 00:00:00.5 therefore checks both days and catches a 00:00:00 due time on
        // the second one.
        for (var date = after.Date; date <= until.Date; date = date.AddDays(1))
        {
            // Excluding the start and including the end means a due time lying exactly on a tick
            // boundary fires once. A long gap, such as after sleep, still fires the item only
            // once, however many due times fall inside it.
            if (period.GetDueTimes(date).Any(m => m > after && m <= until)) return true;
        }
        return false;
    }

    private void Fire(ScheduleItem item)
    {
        lock (_running)
        {
            // Add returns false when the id is already present, so a due time reached while the
            // previous run continues is logged and dropped.
            if (!_running.Add(item.Id))
            {
                Logger.Warn("{0} is still running, not started again", item.Name);
                return;
            }
        }
        Task.Run(() =>
        {
            try
            {
                RunItem(item);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            finally
            {
                // Removal sits in finally, so a failed run does not block the item's later due
                // times.
                lock (_running) _running.Remove(item.Id);
            }
        });
    }

    private void RunItem(ScheduleItem item)
    {
        var run = new Run { StartDate = DateTime.Now, IsService = _isService, ScheduleItem = item, Status = RunStatusEnum.Running };
        // The Run is written before the licence check, so a refused run is recorded too.
        run.Write();
        _licence.CheckRegistration();
        if (_licence.GetMode() != 1)
        {
            run.End(RunStatusEnum.Failed, NotRegistered);
            _journal.Add(new LogJournalItem { Dated = DateTime.Now, Program = item.Name, Message = NotRegistered, Status = LogJournalStatusEnum.Error });
            _journal.Save();
            return;
        }
        try
        {
            // isAuto true makes the runner write each step's messages straight into the journal.
            // The runner also saves the journal itself.
            new ScheduleMainRunner(UIInteractionClass.Auto, item, run, _journal, _loadPrograms, _getSettings, _windowManager, _isService, true).Run();
            run.End(RunStatusEnum.Succeed);
        }
        catch (Exception e)
        {
            Logger.Error(e, "{0} failed", item.Name);
            run.End(RunStatusEnum.Failed, e.Message);
        }
    }
}
