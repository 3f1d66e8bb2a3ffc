/*
 * Tests drive the Programs tab's renew and check commands on a TestApp. They then inspect the
 * execution view models the app's Windows hook collects, the installed versions, the log journal
 * and the run row recorded for the system schedule. App publishes 2.0 and installs 1.0 for both P1
 * and P2, so both need renewing. Its optional callback runs afterwards and can change the update
 * source before the app loads. CancelAtFirstStep attaches through OnExecution, so it must be set
 * before the command that opens the execution window.
 */
using System.Collections.Concurrent;
using CService.Model.LogJournal;
using CService.Model.Shared.Enums;
using CService.ViewModels.Entity;
using Ralvenor.UI.Common.Abstractions;

namespace CService.Tests;

/// <summary>The execution window's work, run through the Programs tab's download-and-renew (two steps a program).</summary>
public class ExecutionTests
{
    /// <summary>
    /// The extra callback is invoked only after both programs are published and installed, so it
    /// can delete or add files in the already populated source.
    /// </summary>
    private static TestApp App(Action<UpdateSource> more = null) => new(source =>
    {
        foreach (var id in new[] { "P1", "P2" })
        {
            source.Publish(id, "2.0");
            source.Install(id, "1.0");
        }
        more?.Invoke(source);
    });

    /// <summary>
    /// Installed versions in list order, joined by commas; after only P1 is renewed this reads
    /// "2.0,1.0".
    /// </summary>
    private static string Versions(TestApp app) => string.Join(",", app.Programs.ProgramItems.Select(m => m.InstalledVersion));

    /// <summary>
    /// Reads the newest run row (highest id) of a schedule flagged issystem = 1 as
    /// status|comment|programids. An empty comment shows as two bars, as in "Completed||P1,P2".
    /// </summary>
    private static object RunRecord(TestApp app) => app.Folder.Scalar(
        "select r.status || '|' || r.comment || '|' || r.programids from run r join schedule s on s.id = r.scheduleid where s.issystem = 1 order by r.id desc");

    /// <summary>The user cancels as the first program's first step starts.</summary>
    private static void CancelAtFirstStep(TestApp app) => app.Windows.OnExecution = execution => execution.ExecutionItems[0].PropertyChanged += (_, e) =>
    {
        // Cancel fires only when the first item's DownloadStatus turns to Run, so other property
        // changes and later steps do not trigger it.
        if (e.PropertyName == nameof(ExecutionProgramItemViewModel.DownloadStatus) && execution.ExecutionItems[0].DownloadStatus == ProgramItemExecutionStatus.Run)
            execution.OnClickCancelCommand.Execute(null);
    };

    [Fact]
    public async Task ErrorOnOneProgramIsReportedTheOtherFinishesJournalSavedAndRunRecorded()
    {
        // Removing P2's 2.0 folder from the source makes P2's download fail while P1 still has its
        // files.
        using var app = App(source => Directory.Delete(Path.Combine(source.Source, "P2", "2.0"), true));
        var tooltips = new ConcurrentQueue<string>();
        // Handlers can run on whichever thread raises PropertyChanged, so the tooltips go into a
        // ConcurrentQueue.
        app.Windows.OnExecution = execution => { foreach (var item in execution.ExecutionItems) item.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(item.DownloadResultTooltip)) tooltips.Enqueue($"{item.ProgramItem.Id} {item.DownloadStatus} {item.DownloadResultTooltip}");
        }; };

        await app.Programs.RenewAsync([app.Program("P1"), app.Program("P2")]);
        var execution = app.Windows.Executions.Single();
        // Pressing cancel after the work has ended leaves the Error result that is checked next.
        execution.OnClickCancelCommand.Execute(null);

        Assert.Equal(ExecutableViewModeResultStatus.Error, (ExecutableViewModeResultStatus)execution.ResultStatus);
        Assert.Equal((ProgramItemExecutionStatus.Complete, 0), (execution.ExecutionItems[0].RenewStatus, execution.ExecutionItems[0].Errors.Count));
        // P2 carries the not-found message twice, matching the two Error journal rows for its
        // download and renew steps.
        Assert.Equal(2, execution.ExecutionItems[1].Errors.Count(m => m.StartsWith("P2: files of version 2.0 not found in ")));
        Assert.Contains("P1 Complete ResultSuccess", tooltips);
        Assert.Contains(tooltips, m => m.StartsWith("P2 Run P2: files of version 2.0 not found in "));
        Assert.Equal("2.0,1.0", Versions(app));
        // The journal holds one row per program and step, download before renew, and both of P2's
        // rows are errors.
        Assert.Equal(["P1 Info ActionDownload", "P1 Info ActionRenew", "P2 Error ActionDownload", "P2 Error ActionRenew"],
            new LogJournalContainerDb(false).Read(null, null).Select(m => $"{m.ProgramId} {m.Status} {m.Comment}"));
        // One program's error does not fail the run: the run row still reads Completed with no
        // comment.
        Assert.Equal("Completed||P1,P2", RunRecord(app));
    }

    [Fact]
    public async Task CancelEndsTheRemainingStepsCancelled()
    {
        using var app = App();
        // The hook is registered before RenewAsync because RenewAsync creates the execution
        // window.
        CancelAtFirstStep(app);

        await app.Programs.RenewAsync([app.Program("P1"), app.Program("P2")]);

        var execution = app.Windows.Executions.Single();
        Assert.Equal(ExecutableViewModeResultStatus.AbortExecution, (ExecutableViewModeResultStatus)execution.ResultStatus);
        // Every item gets the cancel message for both steps, including P2, whose steps never
        // started.
        Assert.All(execution.ExecutionItems, m => Assert.Equal(["Cancelled by user.", "Cancelled by user."], m.Errors));
        Assert.Equal("1.0,1.0", Versions(app));
        // After the cancel no renew folder remains under the test path.
        Assert.False(Directory.Exists(app.TestPath("renew")));
        Assert.Equal("Cancelled|Cancelled by user.|P1,P2", RunRecord(app));
    }

    /// <summary>A check cancelled as it starts ends that item cancelled, starts no further check and leaves earlier check errors.</summary>
    [Fact]
    public async Task CancelDuringACheckStartsNoFurtherCheck()
    {
        // Publishing 1.0 gives the check the reference files for the installed version of each
        // program.
        using var app = App(source => { source.Publish("P1", "1.0"); source.Publish("P2", "1.0"); });
        // Deleting lib.dll from P1's install makes the first, uncancelled check record exactly one
        // error.
        File.Delete(app.TestPath("install", "P1", "data", "lib.dll"));
        app.Programs.ResultsSelectionChanged(new[] { app.Program("P1"), app.Program("P2") });
        await app.Programs.CheckAsync();
        // The errors of the first check are kept so the test can show the cancelled check leaves
        // them in place.
        var errors = app.Program("P1").CheckErrors;
        CancelAtFirstStep(app);

        await app.Programs.CheckAsync();

        // Index 1 is the second check's window, because the first CheckAsync opened the window at
        // index 0.
        var execution = app.Windows.Executions[1];
        Assert.Equal(ExecutableViewModeResultStatus.AbortExecution, (ExecutableViewModeResultStatus)execution.ResultStatus);
        Assert.Equal([["Cancelled by user."], ["Cancelled by user."]], execution.ExecutionItems.Select(m => m.Errors.ToArray()));
        Assert.Equal([$"File missing: {Path.Combine("data", "lib.dll")}"], errors);
        Assert.Equal(errors, app.Program("P1").CheckErrors);
        // A cancelled check is journaled for P1 with Warning status.
        Assert.Contains("P1 Warning Cancelled by user.", new LogJournalContainerDb(false).Read(null, null).Select(m => $"{m.ProgramId} {m.Status} {m.Message}"));
        Assert.Equal("Cancelled|Cancelled by user.|P1,P2", RunRecord(app));
    }
}
