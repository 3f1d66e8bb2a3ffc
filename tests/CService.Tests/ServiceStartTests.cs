/*
 * Starts the real CServiceMainService on a TestFolder database that holds one job due two seconds
 * from now and one run left marked as a running service run. The test checks that Start marks the
 * stale run stopped and that the due job fires as a service run. That run fails as not registered
 * and writes a journal entry tagged "svc". Finally Stop must return without invoking the stop
 * callback.
 */
using CService.Model;
using CService.Model.Enums;
using CService.Model.FileChangeDetectors;
using CService.Model.LogJournal;
using CService.Model.RW;
using CService.Model.Shared;
using CService.Service;
using Microsoft.Extensions.Configuration;
using Ralvenor.ComTlsClient;

namespace CService.Tests;

public class ServiceStartTests
{
    [Fact]
    public async Task StartStopsStaleServiceRunFiresDueItemUnregisteredAndStopsCleanly()
    {
        using var folder = new TestFolder();
        var item = TestFolder.NewItem("Due soon");
        // Two seconds ahead makes the job fall due shortly after Start, well inside WaitFor's ten
        // seconds.
        item.SchedulePeriod.ScheduleTime = DateTime.Now.AddSeconds(2).TimeOfDay;
        new ScheduleListReaderDb(folder.DataSource).Read(new ScheduleListWriterDb(folder.DataSource)).AddSafe(item);
        // The stale run is written as a service run still Running, which is the state Start is
        // expected to cancel.
        var stale = new Run { ScheduleItem = item, IsService = true, StartDate = DateTime.Now, Status = RunStatusEnum.Running };
        stale.Write();
        var stopRequested = false;
        var service = new CServiceMainService(new ComTlsClient("CSERVICE", "1.0", "cservice", "CService.exe", false),
            new DatabaseChangeDetector(folder.DataSource), () => new Settings(new ConfigurationBuilder().Build()), () => stopRequested = true);

        await service.Start();
        Assert.Equal("Stopped|Cancelled by service.", folder.Scalar($"select status || '|' || comment from run where id = {stale.Id}"));
        var journal = new LogJournalContainerDb(false);
        // The journal entry appears only once the due job has run, so waiting for it ensures the
        // service run exists before Stop.
        Assert.True(TestFolder.WaitFor(() => journal.Read(null, null).Any()));
        await service.Stop();

        // Excluding the stale run's id leaves only the run the service created; isserviceyn is
        // expected to be Y.
        Assert.Equal("Failed|Y|Not registered", folder.Scalar($"select status || '|' || isserviceyn || '|' || comment from run where id <> {stale.Id}"));
        var row = journal.Read(null, null).Single();
        Assert.Equal(("svc", "Not registered"), (row.Tag, row.Message));
        // stopRequested would be set only if the service called the callback passed as its last
        // constructor argument.
        Assert.False(stopRequested);
    }
}
