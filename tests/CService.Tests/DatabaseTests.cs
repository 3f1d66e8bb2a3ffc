/*
 * Tests the database-backed stores, each against a fresh TestFolder: schedule items that must
 * survive a round trip through the writer and a new reader, changes made in one list that must
 * reach a second list through DatabaseChangeDetector, CommonReader.ReadConflictRuns over written
 * runs, and journal rows saved by one container and read by another. Results that arrive later are
 * polled with TestFolder.WaitFor, and a false result fails the assertion.
 */
using System.Text.Json;
using CService.Model;
using CService.Model.DAL;
using CService.Model.Enums;
using CService.Model.FileChangeDetectors;
using CService.Model.LogJournal;
using CService.Model.RW;
using CService.Model.Schedule;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule;
using RalvenorSetup.Model.Shared.LogJournals;

namespace CService.Tests;

public class DatabaseTests
{
    [Fact]
    public void ScheduleItemAddedUpdatedAndRemovedSurvivesFreshRead()
    {
        using var db = new TestFolder();
        var writer = new ScheduleListWriterDb(db.DataSource);
        var list = new ScheduleListReaderDb(db.DataSource).Read(writer);
        var kept = TestFolder.NewItem("Kept", "P1");
        var removed = TestFolder.NewItem("Removed", "P2");
        list.AddSafe(kept);
        list.AddSafe(removed);
        kept.SchedulePeriod.IntervalHrs = 6;
        kept.SettingsPrograms.ProgramIds = ["P3"];
        list.UpdateItem(kept);
        list.RemoveSafe(removed);
        var system = SystemScheduleLoader.Load();

        // A new reader must yield only the kept item. Comparing the JSON checks every serialized
        // property, so IntervalHrs 6 and ProgramIds [P3] from UpdateItem must have been stored.
        var read = new ScheduleListReaderDb(db.DataSource).Read(writer).GetSafe().Single();
        Assert.Equal((kept.Id, JsonSerializer.Serialize(kept)), (read.Id, JsonSerializer.Serialize(read)));
        Assert.Equal(ScheduleItemTypeEnum.ExecuteApp, system.ScheduleType);
        Assert.Equal(system.Id, SystemScheduleLoader.Load().Id);
    }

    [Fact]
    public void ChangeBySecondListReachesChangeDetectableThroughDetector()
    {
        using var db = new TestFolder();
        var writer = new ScheduleListWriterDb(db.DataSource);
        var reader = new ScheduleListReaderDb(db.DataSource);
        var other = reader.Read(writer);
        var existing = TestFolder.NewItem("Existing");
        other.AddSafe(existing);
        using var detector = new DatabaseChangeDetector(db.DataSource);
        var watched = new ScheduleListChangeDetectable(writer, reader, detector);
        watched.Refresh();
        var watchedItem = watched.GetSafe().Single();

        existing.Name = "Renamed";
        other.UpdateItem(existing);
        other.AddSafe(TestFolder.NewItem("Added"));
        // The rename and the addition are made through the other list, so the watched list can
        // only learn of them through the detector. The wait ends once both the count of two and
        // the new name have arrived.
        Assert.True(TestFolder.WaitFor(() => watched.GetSafe().Count() == 2 && watchedItem.Name == "Renamed"));
        // The rename is applied to the existing object, not to a replacement, and that object
        // stays first.
        Assert.Same(watchedItem, watched.GetSafe().First());
        detector.Dispose();
    }

    [Fact]
    public void ReadConflictRunsFindsUnfinishedUnskippedRunOfJobSharingProgramAndTask()
    {
        using var db = new TestFolder();
        var list = new ScheduleListReaderDb(db.DataSource).Read(new ScheduleListWriterDb(db.DataSource));
        var renewJob = TestFolder.NewItem("Renew", "P1");
        var distrJob = TestFolder.NewItem("Distr", "P2");
        (distrJob.SettingsPrograms.DoRenew, distrJob.SettingsPrograms.DoSaveDistr) = (false, true);
        list.AddSafe(renewJob);
        list.AddSafe(distrJob);
        var renewRun = StartRun(renewJob, RunStatusEnum.Running, true);
        StartRun(distrJob, RunStatusEnum.Started, false);

        // Lower-case p1 still finds the running service run of the P1 job, so program ids are
        // matched regardless of case.
        var found = CommonReader.ReadConflictRuns(["p1"], TaskTypeEnum.TaskTypeRenew).Single();
        Assert.Equal((renewRun.Id, "Renew"), (found.Id, found.ScheduleItem.Name));
        Assert.Empty(CommonReader.ReadConflictRuns(["P1"], TaskTypeEnum.TaskTypeDistr));
        Assert.Empty(CommonReader.ReadConflictRuns(["P3"], TaskTypeEnum.TaskTypeRenew));

        // Once ended as Failed, the run no longer counts as a conflict. The unended Started run of
        // the P2 job, which has DoSaveDistr set, still conflicts with a Download task.
        renewRun.End(RunStatusEnum.Failed, "Not registered");
        Assert.Empty(CommonReader.ReadConflictRuns(["P1"], TaskTypeEnum.TaskTypeRenew));
        Assert.Single(CommonReader.ReadConflictRuns(["P2"], TaskTypeEnum.TaskTypeDownload));
    }

    [Fact]
    public void JournalRowsSavedWithSvcTagAreReadInDateRangeAndReachWatchingContainer()
    {
        using var db = new TestFolder();
        using var watcher = new LogJournalContainerDb(true);
        var watcherChanges = 0;
        // The watching container learns of the save later, so its count is raised atomically and
        // then polled.
        watcher.JournalChanged += () => Interlocked.Increment(ref watcherChanges);
        var service = new LogJournalContainerDb(false, "svc");
        var serviceChanges = 0;
        service.JournalChanged += () => serviceChanges++;
        var today = DateTime.Today;
        // The rows one second before today and at exactly tomorrow fall outside the read below, so
        // the read includes its start and excludes its end.
        foreach (var (dated, message) in new[] { (today.AddSeconds(-1), "before"), (today, "first"), (today.AddHours(23), "second"), (today.AddDays(1), "after") })
            service.Add(new LogJournalItem { Dated = dated, Message = message, ProgramId = "P1", Status = LogJournalStatusEnum.Error });
        service.Save();

        var rows = watcher.Read(today, today.AddDays(1)).ToArray();
        Assert.Equal(new[] { "first", "second" }, rows.Select(m => m.Message));
        Assert.All(rows, m => Assert.Equal(("svc", "P1", LogJournalStatusEnum.Error), (m.Tag, m.ProgramId, m.Status)));
        Assert.True(rows[0].Id < rows[1].Id);
        // Four adds and one save must raise the saving container's own JournalChanged exactly
        // once.
        Assert.Equal(1, serviceChanges);
        Assert.True(TestFolder.WaitFor(() => watcherChanges > 0));
    }

    /// <summary>
    /// Writes a run of the item with the given status, starting now. isService marks it as a
    /// service run.
    /// </summary>
    private static Run StartRun(ScheduleItem item, RunStatusEnum status, bool isService)
    {
        var run = new Run { ScheduleItem = item, StartDate = DateTime.Now, IsService = isService, Status = status };
        run.Write();
        return run;
    }
}
