/*
 * Tests drive the schedule tab of a TestApp through its view models and script each dialog the tab
 * opens through app.Windows.Dialog. Each test then checks the rows on screen and the list that
 * ScheduleListReaderDb reads back from the test database. AddJob is the shared setup for the tests
 * that edit, toggle, delete or run one job. Questions put to the user are compared as the
 * "caption|text|buttons" strings that TestQuestions records.
 */
using CService.Model.LogJournal;
using CService.Model.RW;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule;
using CService.ViewModels.Entity;
using CService.ViewModels.Window;
using RalvenorSetup.Model.Shared.LogJournals;
using RalvenorSetup.Model.Shared.MessageBox;

namespace CService.Tests;

public class ScheduleTabTests
{
    /// <summary>
    /// A fresh reader over the folder's data source is built on each call, so the array shows what
    /// was stored in the database and not the tab's in-memory ScheduleItems.
    /// </summary>
    private static ScheduleItem[] Saved(TestApp app)
        => new ScheduleListReaderDb(app.Folder.DataSource).Read(new ScheduleListWriterDb(app.Folder.DataSource)).GetSafe().ToArray();

    /// <summary>Adds a renew job through the edit dialog, with the test's local update folder as its source.</summary>
    private static async Task<ScheduleItemViewModel> AddJob(TestApp app, string name)
    {
        // The action runs synchronously inside AddAsync. Only the name is set before OK, so every
        // other field keeps the dialog's defaults, including the local renew source that TestApp
        // configured.
        app.Windows.Dialog = vm =>
        {
            var edit = (ScheduleEditViewModel)vm;
            edit.Name = name;
            edit.OnClickOkCommand.Execute(null);
        };
        await app.Schedule.AddAsync();
        // The new row is taken as the last one, which relies on AddAsync appending to
        // ScheduleItems.
        return app.Schedule.ScheduleItems.Last();
    }

    [Fact]
    public async Task AddThroughEditDialogRefusesEmptyNameNoDayZeroIntervalAndNoSourceAddressAndCountsDefaultNamesUp()
    {
        using var app = new TestApp();
        var defaultNames = new List<string>();
        // One action serves both AddAsync calls. defaultNames records the name each dialog
        // proposes before anything is changed, and its count tells the first dialog from the
        // second.
        app.Windows.Dialog = vm =>
        {
            var edit = (ScheduleEditViewModel)vm;
            defaultNames.Add(edit.Name);
            if (defaultNames.Count == 1)
            {
                // The server has no address; the local folder, used once chosen again, has one.
                (edit.Name, edit.SettingsPrograms.IsRenewModeLocal) = ("", false);
                edit.IsPeriodCheckedMon = edit.IsPeriodCheckedTue = edit.IsPeriodCheckedWed = edit.IsPeriodCheckedThu =
                    edit.IsPeriodCheckedFri = edit.IsPeriodCheckedSat = edit.IsPeriodCheckedSun = false;
                (edit.SchedulePeriodType, edit.IntervalHrs) = (SchedulePeriodType.OnInterval, 0);
                // OK on an empty name, no day, a zero interval and a server source with no address
                // should raise one warning. WaitFor polls until that warning reaches
                // Questions.Asked.
                edit.OnClickOkCommand.Execute(null);
                Assert.True(TestFolder.WaitFor(() => !app.Questions.Asked.IsEmpty));
                (edit.Name, edit.IsPeriodCheckedMon, edit.IntervalHrs, edit.SettingsPrograms.IsRenewModeLocal) = (defaultNames[0], true, 2, true);
            }
            edit.OnClickOkCommand.Execute(null);
        };

        await app.Schedule.AddAsync();
        await app.Schedule.AddAsync();

        // The expected text is the header line followed by the four reasons, joined by newlines in
        // this order.
        var refused = string.Join(Environment.NewLine, "ValidationIncorrectDataFound", "ValidationNameEmpty", "ValidationNoDaysSelected", "ValidationWrongInterval", "ValidationWrongSourceAddress");
        Assert.Equal([$"Warning|{refused}|Ok"], app.Questions.Asked);
        // The second dialog proposes "2", so default names count up from the jobs already in the
        // list.
        Assert.Equal(["NamePrefixAutoRenewSelected 1", "NamePrefixAutoRenewSelected 2"], defaultNames);
        Assert.Equal(defaultNames, app.Schedule.ScheduleItems.Select(m => m.Name));
        Assert.Equal(defaultNames, Saved(app).Select(m => m.Name));
        // Monday only, a 2-hour interval and the untouched 00:00 start give this string.
        Assert.Equal("Mon, Every 2 HrsSince 00:00", app.Schedule.ScheduleItems[0].TimeString);
    }

    [Fact]
    public async Task EditWorksOnACloneAndSavesOnOkOnly()
    {
        using var app = new TestApp();
        var row = await AddJob(app, "Night renew");
        // Edit(ok) installs one action for both the edit dialog and the mail dialog it opens. The
        // mail dialog always accepts, so only the outer OK or Cancel decides what is saved.
        void Edit(bool ok) => app.Windows.Dialog = vm =>
        {
            if (vm is SendJournalSettingsEditViewModel mail)
            {
                (mail.ReceiverMail, mail.SmtpHost) = ("ops@example.com", "smtp.example");
                mail.OnClickOkCommand.Execute(null);
                return;
            }
            var edit = (ScheduleEditViewModel)vm;
            // The dialog must edit a copy of the row's item; otherwise Cancel would still leave
            // the row changed.
            Assert.NotSame(row.ScheduleItem, edit.ScheduleItem);
            (edit.Hour, edit.SendJournal) = (3, true);
            // Blocking here works because TestWindowManager completes each dialog task before
            // returning it.
            edit.SendJournalSettingsClickAsync().GetAwaiter().GetResult();
            (ok ? edit.OnClickOkCommand : edit.OnClickCancelCommand).Execute(null);
        };

        Edit(false);
        await row.EditAsync();
        var saved = Saved(app).Single();
        // After Cancel the stored job keeps its defaults: time zero, journal off and no receiver.
        Assert.Equal((TimeSpan.Zero, false, ""), (saved.SchedulePeriod.ScheduleTime, saved.JournalSettings.IsActive, saved.JournalSettings.ReceiverMail));

        Edit(true);
        await row.EditAsync();
        saved = Saved(app).Single();
        Assert.Equal(("Night renew", TimeSpan.FromHours(3)), (saved.Name, saved.SchedulePeriod.ScheduleTime));
        // UseSmtp is expected to be on once the mail dialog is given an SMTP host.
        Assert.Equal((true, "ops@example.com", true), (saved.JournalSettings.IsActive, saved.JournalSettings.ReceiverMail, saved.JournalSettings.UseSmtp));
        // The default period, untouched here, prints as "EveryDay", and Hour 3 prints as "At
        // 03:00".
        Assert.Equal("EveryDay, At 03:00", row.TimeString);
    }

    [Fact]
    public async Task SourceTypedAfterTheProxyDialogIsSaved()
    {
        using var app = new TestApp();
        app.Windows.Dialog = vm =>
        {
            if (vm is ProxySettingsViewModel proxy)
            {
                proxy.OnClickOkCommand.Execute(null);
                return;
            }
            var edit = (ScheduleEditViewModel)vm;
            // The proxy dialog is opened and accepted first, and the source is changed only after
            // that. The test checks that the address typed later is the one stored.
            edit.ProxySettingsAsync().GetAwaiter().GetResult();
            (edit.SettingsPrograms.IsRenewModeLocal, edit.SettingsPrograms.Address) = (false, "ftp.mirror.test");
            edit.OnClickOkCommand.Execute(null);
        };

        await app.Schedule.AddAsync();

        var source = Saved(app).Single().SettingsPrograms.SourceInfo;
        Assert.Equal((false, "ftp.mirror.test"), (source.IsRenewModeLocal, source.FtpServerAddr));
    }

    [Fact]
    public async Task ProgramsDialogClosedByItsTitleBarLeavesTheProgramsAsTheyWere()
    {
        // The prepare action publishes two programs before the app is built, so the Programs tab
        // loads P1 and P2.
        using var app = new TestApp(source => { source.Publish("P1", "1.0"); source.Publish("P2", "1.0"); });
        app.Windows.Dialog = vm =>
        {
            // The programs dialog is closed without OK or Cancel.
            if (vm is not ScheduleEditViewModel edit) return;
            edit.SelectProgramsAsync().GetAwaiter().GetResult();
            edit.OnClickOkCommand.Execute(null);
        };

        await app.Schedule.AddAsync();

        // The new job's program list is expected to hold both published programs, and the dialog
        // closed without a result must leave it that way.
        Assert.Equal(["P1", "P2"], Saved(app).Single().SettingsPrograms.ProgramIds);
    }

    [Fact]
    public async Task EnableDisableIsSaved()
    {
        using var app = new TestApp();
        var row = await AddJob(app, "Night renew");
        var warnings = new List<bool>();
        // warnings records each new value of IsNotRegisteredAndActive as it is announced.
        row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(row.IsNotRegisteredAndActive)) warnings.Add(row.IsNotRegisteredAndActive); };

        // IsActiveWithSaving writes to the database at once. Plain IsActive, used below, is only
        // checked for the warning it raises.
        row.IsActiveWithSaving = false;
        Assert.False(Saved(app).Single().IsActive);
        row.IsActiveWithSaving = true;
        Assert.True(Saved(app).Single().IsActive);
        row.IsActive = false;
        Assert.Equal([false, true, false], warnings);
    }

    [Fact]
    public async Task DeleteRemovesSelectedJobAfterYesOnly()
    {
        using var app = new TestApp();
        var row = await AddJob(app, "Night renew");
        app.Schedule.ResultsSelectionChanged(new[] { row });
        // The first confirmation takes No from the queue. The second finds the queue empty and
        // gets Yes, the first button offered.
        app.Questions.Answers.Enqueue(MessageBoxButton.No);

        await app.Schedule.DeleteAsync();
        Assert.Single(Saved(app));
        await app.Schedule.DeleteAsync();

        Assert.Empty(Saved(app));
        Assert.Empty(app.Schedule.ScheduleItems);
        Assert.Equal(["Confirm|DeleteConfirm|Yes,No", "Confirm|DeleteConfirm|Yes,No"], app.Questions.Asked);
    }

    [Fact]
    public async Task RunNowEndsNotRegistered()
    {
        using var app = new TestApp();
        var row = await AddJob(app, "Night renew");
        app.Schedule.ResultsSelectionChanged(new[] { row });

        // RunAsync runs the selected job through TestWindowManager's execution window and returns
        // once the worker completes.
        await app.Schedule.RunAsync();

        // Status and comment are concatenated in SQL so that one string comparison checks both.
        Assert.Equal("Failed|Not registered", app.Folder.Scalar($"select status || '|' || comment from run where scheduleid = {row.ScheduleItem.Id}"));
        Assert.Equal(["Not registered"], app.Windows.Executions.Single().ExecutionItems.Single().Errors);
        // The journal entry names the job in its Program field.
        var journal = new LogJournalContainerDb(false).Read(null, null).Single();
        Assert.Equal(("Night renew", "Not registered", LogJournalStatusEnum.Error), (journal.Program, journal.Message, journal.Status));
    }
}
