/*
 * Tests the service tab of a TestApp. The install command installs and starts a Windows service, a
 * second execution stops it, and the button text and MainViewModel.ServiceStatus follow each step.
 * Help with no help file present should show an error box.
 */
using CService.Model.ServiceMonitor;
using RalvenorSetup.Model.Shared.Helpers;

namespace CService.Tests;

public class ServiceTabTests
{
    /// <summary>The licence refuses, so the view disables the install button; the command behind it is run directly.</summary>
    [Fact]
    public void InstallThenStopChangeTheStatusAndTheButtonText()
    {
        using var app = new TestApp();
        var tab = app.Service;
        Assert.Equal(("SetupService", false), (tab.InstallServiceButtonText, tab.IsAdminModeAndActive));

        tab.InstallServiceCommand.Execute(null);
        // Install finishes in the background, so the test polls for the new button text.
        Assert.True(TestFolder.WaitFor(() => tab.InstallServiceButtonText == "StopService"));
        Assert.Equal((ServiceStatus.Running, true), (app.Main.ServiceStatus, tab.IsAdminModeAndActive));
        // The installed service's command line must start CService.Service.exe with the /service
        // switch.
        Assert.EndsWith("CService.Service.exe\" /service", WinServiceHelper.GetService("PriledorService").CommandLine);

        // The same command, run again, is expected to stop the service; the result is asserted
        // without waiting.
        tab.InstallServiceCommand.Execute(null);
        Assert.Equal(("StartService", ServiceStatus.Inactive), (tab.InstallServiceButtonText, app.Main.ServiceStatus));
    }

    [Fact]
    public void HelpWithoutTheFileSaysSo()
    {
        using var app = new TestApp();

        app.Service.HelpCommand.Execute(null);

        Assert.True(TestFolder.WaitFor(() => !app.Questions.Asked.IsEmpty));
        Assert.Equal(["Error|HelpNotFound|Ok"], app.Questions.Asked);
    }
}
