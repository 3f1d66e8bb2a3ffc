/*
 * Tests save rows through separate LogJournalContainerDb instances and then read the journal tab,
 * which picks them up without being told. For that reason the first assert in each test waits with
 * TestFolder.WaitFor. Modes split rows by container tag: null for the app and "svc" for the
 * service. The day commands switch between today and yesterday. Search matches program, status,
 * comment and message regardless of case.
 */
using CService.Model.LogJournal;
using RalvenorSetup.Model.Shared.LogJournals;

namespace CService.Tests;

public class JournalTabTests
{
    /// <summary>
    /// Each call uses a fresh container with the given tag and writes all its items with one Save.
    /// </summary>
    private static void Save(string tag, params LogJournalItem[] items)
    {
        var container = new LogJournalContainerDb(false, tag);
        foreach (var item in items) container.Add(item);
        container.Save();
    }

    private static string[] Shown(TestApp app) => app.Journal.JournalItems.Select(m => m.Message).ToArray();

    /// <summary>Rows saved by other containers (the service's tagged "svc") reach the watching journal.</summary>
    [Fact]
    public void ModesShowAppServiceOrBothRowsOfTodayOrYesterday()
    {
        using var app = new TestApp();
        var journal = app.Journal;
        // DateTime.Today.AddHours(-12) is noon of the previous day, so the "yesterday" row stays
        // yesterday whatever time the test runs.
        Save(null, new LogJournalItem { Dated = DateTime.Now, Message = "app today" },
            new LogJournalItem { Dated = DateTime.Today.AddHours(-12), Message = "app yesterday" });
        Save("svc", new LogJournalItem { Dated = DateTime.Now, Message = "service today" });
        // At first only one row shows: the default mode lists today's app rows, which leaves out
        // both the yesterday row and the "svc" row.
        Assert.True(TestFolder.WaitFor(() => journal.JournalItems.Count == 1));
        Assert.Equal(["app today"], Shown(app));

        journal.SelectedMode = journal.Modes.Single(m => m.Mode == JournalModeEnum.Service);
        Assert.Equal(["service today"], Shown(app));
        journal.SelectedMode = journal.Modes.Single(m => m.Mode == JournalModeEnum.Both);
        // In Both mode the service row, saved later, comes before the app row.
        Assert.Equal(["service today", "app today"], Shown(app));
        journal.SetYdayCommand.Execute(null);
        Assert.Equal(["app yesterday"], Shown(app));
        journal.SetTodayCommand.Execute(null);
        Assert.Equal(["service today", "app today"], Shown(app));
    }

    [Fact]
    public void SearchFiltersByProgramStatusCommentAndMessage()
    {
        using var app = new TestApp();
        Save(null, new LogJournalItem { Dated = DateTime.Now, Program = "Программа P1", Message = "renewed", Comment = "ActionRenew" },
            new LogJournalItem { Dated = DateTime.Now, Program = "Программа P2", Message = "not found", Comment = "ActionDownload", Status = LogJournalStatusEnum.Error });
        var journal = app.Journal;
        Assert.True(TestFolder.WaitFor(() => journal.JournalItems.Count == 2));

        // "ERROR" in capitals still matches P2's Error status, so the search ignores case and also
        // covers the status.
        journal.SearchText = "ERROR";
        Assert.Equal(["not found"], Shown(app));
        journal.SearchText = "программа p1";
        Assert.Equal(["renewed"], Shown(app));
        journal.SearchText = "actiondownload";
        Assert.Equal(["not found"], Shown(app));
        journal.SearchText = "renewed";
        Assert.Equal(["renewed"], Shown(app));
        journal.CleanSearchCommand.Execute(null);
        // Clearing the search restores both rows, "not found" first.
        Assert.Equal(["not found", "renewed"], Shown(app));
    }
}
