using CService.Model.CTasksHandlers;
using CService.Model.FileChangeDetectors;
using CService.Model.ServiceMonitor;
using CService.Model.Shared;
using Ralvenor.ComTlsClient;
using RalvenorSetup.Model.Shared.Helpers;

namespace CService.Tests;

public class ServiceTests
{
    [Fact]
    public void StatusMonitorReportsInstallAndStopDoneThroughWinServiceHelper()
    {
        var servicesFile = Path.Combine(IOHelperShared.GetCurrentDirectory(), "services.json");
        File.Delete(servicesFile);
        try
        {
            using var monitor = new ServiceStatusMonitor(1);
            var changes = 0;
            monitor.OnStatusChanged += () => Interlocked.Increment(ref changes);
            monitor.Enable();
            Assert.Equal(ServiceStatus.NotInstalled, monitor.GetCurrentStatus());

            WinServiceHelper.InstallAndStart("PriledorService", "QUADEVAN-Сервис", "CService.Service /service");
            Assert.True(TestFolder.WaitFor(() => changes == 1));
            Assert.Equal(ServiceStatus.Running, monitor.GetCurrentStatus());

            WinServiceHelper.StopService("PriledorService");
            monitor.ExecuteCheck();
            Assert.Equal((ServiceStatus.Inactive, 2), (monitor.GetCurrentStatus(), changes));
        }
        finally
        {
            File.Delete(servicesFile);
        }
    }

    [Fact]
    public void CheckRegistrationTaskMakesReconnectHandlerRecheckLicence()
    {
        using var db = new TestFolder();
        using var detector = new DatabaseChangeDetector(db.DataSource);
        var licence = new ComTlsClient("CSERVICE", "1.0", "cservice", "CService.exe", true);
        var checks = 0;
        licence.OnRegistCheck += () => Interlocked.Increment(ref checks);

        using (new ReconnectHandler(licence, detector, new ServiceStatusMonitorFake()))
        {
            CTaskManager.WriteCheckRegTask();
            Assert.True(TestFolder.WaitFor(() => checks == 1));
            Assert.Equal(0L, db.Scalar("select count(*) from ctask"));
        }

        CTaskManager.WriteCheckRegTask();
        Thread.Sleep(1000);
        Assert.Equal((1, 1L), (checks, (long)db.Scalar("select count(*) from ctask")));
    }
}
