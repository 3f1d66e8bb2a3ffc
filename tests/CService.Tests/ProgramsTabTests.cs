/*
 * Tests run the Programs tab view model's commands against the update source and install folders
 * that TestApp builds. They cover listing, filtering, renew, check, repair, distribution download,
 * install, distribution build, rates copy, exclusion, and conflicts with running scheduled runs.
 * Message boxes take answers from app.Questions.Answers and are recorded in Asked as
 * "kind|key|buttons". Windows the commands open are captured in app.Windows.
 */
using System.IO.Compression;
using CService.Model;
using CService.Model.Enums;
using CService.ViewModels.Entity;
using CService.ViewModels.Window;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.MessageBox;

namespace CService.Tests;

public class ProgramsTabTests
{
    /// <summary>P1 1.0 installed with 2.0 the latest; P2 1.5 only in the update source.</summary>
    private static TestApp App() => new(source =>
    {
        source.Publish("P1", "1.0");
        source.Publish("P1", "2.0");
        source.Publish("P2", "1.5");
        source.Install("P1", "1.0");
    });

    /// <summary>
    /// Program ids of the given items, in their order.
    /// </summary>
    private static string[] Ids(IEnumerable<ProgramItemViewModel> items) => items.Select(m => m.ProgramItem.Id).ToArray();

    /// <summary>
    /// Makes the item the only selection, which CheckAsync, RepairAsync, DownloadDistrAsync,
    /// InstallAsync, BuildDistrAsync, RunSetupAsync and ExcludeIncludeCommand then act on.
    /// </summary>
    private static ProgramItemViewModel Select(TestApp app, string id)
    {
        var item = app.Program(id);
        app.Programs.ResultsSelectionChanged(new[] { item });
        return item;
    }

    [Fact]
    public void ListLoadsWithInstalledAndLatestVersions()
    {
        using var app = App();

        // P2 is only published, so its installed version is empty and it needs no renew.
        Assert.Equal(["P1 Программа P1 1.0/2.0 renew=True", "P2 Программа P2 /1.5 renew=False"],
            app.Programs.ProgramItems.Select(m => $"{m.ProgramItem.Id} {m.Name} {m.InstalledVersion}/{m.LatestAvailableVersion} renew={m.IsRenewRequired}"));
    }

    [Fact]
    public async Task ListLoadsAgainAfterALoadFailed()
    {
        using var app = App();
        var loaded = app.Programs.ProgramItems;

        // Opening versions.ini with FileShare.None makes the load fail with an IOException; the
        // lock is released before the second load.
        using (File.Open(app.TestPath("source", "versions.ini"), FileMode.Open, FileAccess.Read, FileShare.None))
            await Assert.ThrowsAnyAsync<IOException>(() => app.Programs.LoadProgramsAsync(true));
        await app.Programs.LoadProgramsAsync(true);

        // The successful reload replaces the collection, and RefreshProgramsInRunning is false, so
        // the failed load did not leave the list stuck in loading.
        Assert.NotSame(loaded, app.Programs.ProgramItems);
        Assert.False(app.Programs.RefreshProgramsInRunning);
    }

    [Fact]
    public void SearchAndHideNotInstalledFilterTheList()
    {
        using var app = App();

        // The program name is matched regardless of case.
        app.Programs.SearchText = "программа p2";
        Assert.Equal(["P2"], Ids(app.Programs.FilteredProgramItems));
        app.Programs.CleanSearchCommand.Execute(null);
        // The search is cleared first, so hiding not-installed programs alone removes P2.
        app.Programs.ShowHideNotInstalledCommand.Execute(null);

        Assert.Equal(["P1"], Ids(app.Programs.FilteredProgramItems));
        // The menu header now offers to show them again, and NotInstalledHidden is saved as true.
        Assert.Equal(("ShowNotInstalled", true), (app.Programs.ShowHideNotInstalledMenuHeader, app.Settings.NotInstalledHidden));
    }

    [Fact]
    public async Task RenewAsyncDownloadsAndRenewsInstalledProgramAndRefreshesItsVersion()
    {
        using var app = App();
        var p1 = app.Program("P1");

        // Renew overwrites P1 with 2.0 content, backs up the 1.0 files under Backup/1.0 and keeps
        // the downloaded 2.0 copy under renew/P1/2.0.
        await app.Programs.RenewAsync([p1]);

        Assert.Equal(("2.0", false), (p1.InstalledVersion, p1.IsRenewRequired));
        Assert.Equal("P1 2.0", File.ReadAllText(app.TestPath("install", "P1", "main.exe")));
        Assert.Equal("P1 1.0", File.ReadAllText(app.TestPath("install", "P1", "Backup", "1.0", "main.exe")));
        Assert.True(File.Exists(app.TestPath("renew", "P1", "2.0", "main.exe")));
    }

    [Fact]
    public async Task CheckReportsMissingFile()
    {
        using var app = App();
        // Deleting a file that the installed version's published set contains gives the check one
        // missing file.
        File.Delete(app.TestPath("install", "P1", "data", "lib.dll"));
        var p1 = Select(app, "P1");

        await app.Programs.CheckAsync();

        Assert.Equal([$"File missing: {Path.Combine("data", "lib.dll")}"], p1.CheckErrors);
        // The execution window's item shows the same errors the program item keeps.
        Assert.Equal(p1.CheckErrors, app.Windows.Executions.Single().ExecutionItems.Single().Errors);
    }

    [Fact]
    public async Task RepairRestoresMissingFile()
    {
        using var app = App();
        File.Delete(app.TestPath("install", "P1", "data", "lib.dll"));
        var p1 = Select(app, "P1");

        await app.Programs.RepairAsync();

        // Repair restores the file with the published 1.0 content, which also clears the check
        // errors.
        Assert.Equal("P1 1.0 lib", File.ReadAllText(app.TestPath("install", "P1", "data", "lib.dll")));
        Assert.False(p1.HasCheckErrors);
    }

    [Fact]
    public async Task DownloadDistrCopiesLatestVersionToDistributionFolder()
    {
        using var app = App();
        // P2 has only 1.5 in the source, so that is the version copied to distr/P2/1.5.
        Select(app, "P2");

        await app.Programs.DownloadDistrAsync();

        Assert.Equal("P2 1.5 lib", File.ReadAllText(app.TestPath("distr", "P2", "1.5", "data", "lib.dll")));
    }

    [Fact]
    public async Task InstallAsksToDownloadMissingDistributionThenInstallsIt()
    {
        using var app = App();
        var p2 = Select(app, "P2");

        await app.Programs.InstallAsync();

        // Install puts the program under Programs/P2 in the current directory, not under the test
        // path.
        var installed = Path.Combine(IOHelperShared.GetCurrentDirectory(), "Programs", "P2");
        // The single question asks whether to download the missing distribution; the install went
        // ahead, so the answer was Yes.
        Assert.Equal(["Confirm|WarningDistrNotFoundLocally|Yes,No"], app.Questions.Asked);
        Assert.Equal(("1.5", installed), (p2.InstalledVersion, p2.InstalledPath));
        Assert.Equal("P2 1.5", File.ReadAllText(Path.Combine(installed, "main.exe")));
        Assert.True(File.Exists(app.TestPath("distr", "P2", "1.5", "main.exe")));
    }

    [Fact]
    public async Task BuildDistrZipsInstallFolderWithTheDialogsSettingsOnly()
    {
        using var app = App();
        Select(app, "P1");
        // The dialog handler fills in the build settings and presses OK.
        app.Windows.Dialog = vm =>
        {
            var distr = (DistrSettingsEditViewModel)vm;
            (distr.SaveFilesPath, distr.DoFullDistr, distr.DoFullZip) = (app.TestPath("out"), false, true);
            distr.OnClickOkCommand.Execute(null);
        };

        await app.Programs.BuildDistrAsync();

        using var zip = ZipFile.OpenRead(app.TestPath("out", "P1", "1.0", "P1_1.0.zip"));
        // DoFullZip packs the install folder's files into one zip, with entry names using forward
        // slashes.
        Assert.Equal(["data/lib.dll", "main.exe", "setup.ini"], zip.Entries.Select(m => m.FullName).Order());
        // The app's DistrSettings keep their own path and DoFullDistr = true, so the dialog's
        // values apply to this build only.
        Assert.Equal((app.TestPath("distr"), true), (app.Settings.DistrSettings.SaveFilesPath, app.Settings.DistrSettings.DoFullDistr));
    }

    [Fact]
    public void RefreshRatesCopiesRatesFiles()
    {
        using var app = new TestApp(source =>
        {
            foreach (var kind in new[] { "val", "crs" })
            {
                Directory.CreateDirectory(Path.Combine(source.Source, "rates", kind));
                File.WriteAllText(Path.Combine(source.Source, "rates", kind, "usd.txt"), "90");
            }
        });
        var rates = app.Settings.SettingsRates;
        (rates.DoSaveVal, rates.DoSaveCRS, rates.RatesValDirectory, rates.RatesCRSDirectory) = (true, false, app.TestPath("val"), app.TestPath("crs"));

        // Only the val copy is enabled, so the crs target folder must never be created.
        app.Programs.RefreshRatesCommand.Execute(null);

        // The command returns before the copy ends, so the test waits for the execution window's
        // worker to complete.
        Assert.True(TestFolder.WaitFor(() => app.Windows.Executions.SingleOrDefault()?.IsWorkerCompleted == true));
        Assert.Equal("90", File.ReadAllText(app.TestPath("val", "usd.txt")));
        Assert.False(Directory.Exists(app.TestPath("crs")));
    }

    [Fact]
    public void ExcludeIncludeIsSaved()
    {
        using var app = App();
        var p1 = Select(app, "P1");

        // The command toggles: the first call excludes P1 and saves "P1", the second includes it
        // again and saves an empty list.
        app.Programs.ExcludeIncludeCommand.Execute(null);
        Assert.True(p1.IsExcluded);
        Assert.Contains("\"ExcludedPrograms\": \"P1\"", TestApp.SettingsFile);

        app.Programs.ExcludeIncludeCommand.Execute(null);
        Assert.False(p1.IsExcluded);
        Assert.Contains("\"ExcludedPrograms\": \"\"", TestApp.SettingsFile);
    }

    [Fact]
    public async Task ConflictingScheduledRunIsWarnedAboutAndMarkedSkippedOnYes()
    {
        using var app = App();
        // The job names the program as lower-case "p1", yet it still conflicts with renewing P1.
        var job = TestFolder.NewItem("Night renew", "p1");
        app.ScheduleList.AddSafe(job);
        var run = new Run { ScheduleItem = job, StartDate = DateTime.Now, Status = RunStatusEnum.Running };
        run.Write();
        var p1 = app.Program("P1");
        // The first warning is answered No: no renew happens and the run row's UserSkippedCheckYN
        // stays "N". The second warning goes ahead, renews to 2.0 and marks the run "Y".
        app.Questions.Answers.Enqueue(MessageBoxButton.No);

        await app.Programs.RenewAsync([p1]);
        Assert.Equal(("1.0", "N"), (p1.InstalledVersion, app.Folder.Scalar($"select UserSkippedCheckYN from run where id = {run.Id}")));
        await app.Programs.RenewAsync([p1]);

        Assert.Equal(("2.0", "Y"), (p1.InstalledVersion, app.Folder.Scalar($"select UserSkippedCheckYN from run where id = {run.Id}")));
        Assert.Equal(["Warning|ConflictWarning|Yes,No", "Warning|ConflictWarning|Yes,No"], app.Questions.Asked);
    }

    [Fact]
    public async Task RunSetupDeclinedAtTheConflictWarningEndsSilently()
    {
        using var app = App();
        var job = TestFolder.NewItem("Night service", "P1");
        app.ScheduleList.AddSafe(job);
        new Run { ScheduleItem = job, StartDate = DateTime.Now, Status = RunStatusEnum.Running }.Write();
        // An empty setup.exe in the install folder gives RunSetupAsync a file to start.
        File.WriteAllText(app.TestPath("install", "P1", "setup.exe"), "");
        Select(app, "P1");
        app.Questions.Answers.Enqueue(MessageBoxButton.No);

        await app.Programs.RunSetupAsync();

        // Declining the warning raises no further message box.
        Assert.Equal(["Warning|ConflictWarning|Yes,No"], app.Questions.Asked);
    }

    [Fact]
    public void RenewAllUnderRefusedLicenceWarnsThatNothingIsToRenew()
    {
        using var app = App();

        // The test app's licence is refused, so even though P1 needs a renew the command only
        // warns that nothing is to renew and opens no window.
        app.Programs.RenewAllCommand.Execute(null);

        Assert.True(TestFolder.WaitFor(() => !app.Questions.Asked.IsEmpty));
        Assert.Equal(["Warning|NoProgramsToRenewWarn|Ok"], app.Questions.Asked);
        Assert.Equal(("1.0", true), (app.Program("P1").InstalledVersion, app.Program("P1").IsRenewRequired));
        Assert.Empty(app.Windows.Shown);
    }
}
