using CService.Model.RW;
using CService.Model.Shared.Schedule;

namespace CService.Model.Schedule;

/// <summary>The schedule shared by the UI thread and the timers; each change is written through the writer.</summary>
public class ScheduleList
{
    private readonly ScheduleListWriterDb _writer;

    private protected readonly object SyncRoot = new();
    private protected List<ScheduleItem> Items;

    internal ScheduleList(ScheduleListWriterDb writer, IEnumerable<ScheduleItem> items)
    {
        _writer = writer;
        Items = items.ToList();
    }

    /// <summary>A snapshot of the items.</summary>
    public IEnumerable<ScheduleItem> GetSafe()
    {
        lock (SyncRoot) return Items.ToArray();
    }

    public void AddSafe(ScheduleItem item)
    {
        lock (SyncRoot)
        {
            _writer.Insert(item);
            Items.Add(item);
        }
    }

    public void UpdateItem(ScheduleItem item)
    {
        lock (SyncRoot) _writer.Update(item);
    }

    public void RemoveSafe(ScheduleItem item)
    {
        lock (SyncRoot)
        {
            _writer.Delete(item);
            Items.Remove(item);
        }
    }
}
