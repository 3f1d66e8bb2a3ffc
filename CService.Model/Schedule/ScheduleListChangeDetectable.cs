using CService.Model.FileChangeDetectors;
using CService.Model.RW;

namespace CService.Model.Schedule;

/// <summary>A schedule list that reloads whenever the detector sees another connection's commit.</summary>
public class ScheduleListChangeDetectable : ScheduleList
{
    private readonly ScheduleListReaderDb _reader;

    public ScheduleListChangeDetectable(ScheduleListWriterDb writer, ScheduleListReaderDb reader, DatabaseChangeDetector detector)
        : base(writer, [])
    {
        _reader = reader;
        detector.DatabaseChanged += Refresh;
    }

    /// <summary>Reloads the items; an item whose row is still there keeps its object, filled with the stored values.</summary>
    public void Refresh()
    {
        lock (SyncRoot)
        {
            var current = Items.ToDictionary(m => m.Id);
            Items = _reader.ReadItems().Select(m =>
            {
                if (!current.TryGetValue(m.Id, out var kept)) return m;
                kept.FillFrom(m);
                return kept;
            }).ToList();
        }
    }
}
