/*
 * Checks that a live ReconnectHandler reacts to a check-registration task written to the ctask
 * table. It should make the licence client recheck once and remove the task row. After the handler
 * is disposed, a new task row stays in the table and causes no check.
 */
using CService.Model.CTasksHandlers;
using CService.Model.FileChangeDetectors;
using CService.Model.ServiceMonitor;
using CService.Model.Shared;
using Ralvenor.ComTlsClient;

namespace CService.Tests;

public class ServiceTests
{
    [Fact]
    public void CheckRegistrationTaskMakesReconnectHandlerRecheckLicence()
    {
        using var db = new TestFolder();
        using var detector = new DatabaseChangeDetector(db.DataSource);
        var licence = new ComTlsClient("CSERVICE", "1.0", "cservice", "CService.exe", true);
        var checks = 0;
        // checks counts OnRegistCheck events and is read by WaitFor from the test thread.
        licence.OnRegistCheck += () => Interlocked.Increment(ref checks);

        using (new ReconnectHandler(licence, detector, new ServiceStatusMonitorFake()))
        {
            CTaskManager.WriteCheckRegTask();
            Assert.True(TestFolder.WaitFor(() => checks == 1));
            Assert.Equal(0L, db.Scalar("select count(*) from ctask"));
        }

        CTaskManager.WriteCheckRegTask();
        // The one-second pause gives a disposed handler time to react if it still did; the count
        // must stay 1 and the row must remain.
        Thread.Sleep(1000);
        Assert.Equal((1, 1L), (checks, (long)db.Scalar("select count(*) from ctask")));
    }
}
