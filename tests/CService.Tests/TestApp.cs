/*
 * Builds a MainViewModel over a TestFolder database, with settings from the shipped
 * appsettings.json redirected to a local update source and to renew and distribution folders under
 * the test folder. TestQuestions answers every message box, and TestWindowManager plays each
 * dialog and the execution window without real windows. The update source is prepared before
 * MainViewModel is created, and the constructor waits until the Programs tab has loaded. Tests
 * reach each tab through typed properties cast from MainViewModel.
 */
using System.Collections.Concurrent;
using CService.Model.LogJournal;
using CService.Model.RW;
using CService.Model.Schedule;
using CService.Model.ServiceMonitor;
using CService.Model.Shared;
using CService.Model.Shared.DialogResults;
using CService.Model.Shared.Schedule;
using CService.ViewModels;
using CService.ViewModels.Entity;
using CService.ViewModels.Tabs;
using CService.ViewModels.Window;
using Microsoft.Extensions.Configuration;
using Ralvenor.ComTlsClient;
using Ralvenor.Model.Shared.Enums;
using Ralvenor.UI.Common;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.LogJournals.Containers;
using RalvenorSetup.Model.Shared.MessageBox;
using RalvenorSetup.Model.Shared.RalvenorToolsWrappers;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.ForAuto;
using RalvenorSetup.Model.Shared.UIInteraction.Interfaces;

namespace CService.Tests;

/// <summary>
/// MainViewModel built as CService/Program.cs builds it, on the test's database, an update source
/// prepared before the build (the Programs tab loads at once) and renew/distribution folders in the
/// test folder. Dispose restores appsettings.json and removes what the stand-ins wrote in the
/// program folder (the test bin folder).
/// </summary>
public sealed class TestApp : IDisposable
{
    /// <summary>
    /// Resolved once, from the current directory, when the type is first used.
    /// </summary>
    public static readonly string SettingsPath = System.IO.Path.Combine(IOHelperShared.GetCurrentDirectory(), "appsettings.json");
    /// <summary>
    /// Files and one folder in the program folder that Dispose removes: directories are deleted
    /// recursively and everything else as a file.
    /// </summary>
    private static readonly string[] Written = ["services.json", "autostart.json", "lang.txt", "Programs"];
    /// <summary>
    /// Read when the instance is created, before anything can call Save, and written back by
    /// Dispose.
    /// </summary>
    private readonly string _shippedSettings = File.ReadAllText(SettingsPath);
    private readonly ServiceStatusMonitor _monitor = new(1);
    private readonly LogJournalContainerDb _journal;
    private readonly UpdateSource _source;

    public TestApp(Action<UpdateSource> prepare = null)
    {
        // Folder is created by its property initializer, which runs before this body, so its path
        // and database already exist here.
        _source = new UpdateSource(Folder.Path);
        prepare?.Invoke(_source);
        Settings = new Settings(new ConfigurationBuilder().AddJsonFile(SettingsPath).Build());
        (Settings.AutoRenew.IsRenewModeLocal, Settings.AutoRenew.LocalRootDir) = (true, _source.Source);
        (Settings.AutoRenew.SaveRenewFilesPath, Settings.DistrSettings.SaveFilesPath) = (TestPath("renew"), TestPath("distr"));
        ScheduleList = new ScheduleListReaderDb(Folder.DataSource).Read(new ScheduleListWriterDb(Folder.DataSource));
        LanguageSelectorHelper.SelectLanguage();
        var ui = new UIInteractionClass(new ProgressInteractionAuto(), Questions);
        var (messageBox, info) = (new MessageBoxService(ui), new ProgramCommonInfo());
        Windows = new TestWindowManager(messageBox);
        _journal = new LogJournalContainerDb(true);
        Main = new MainViewModel(Settings, ui, Windows, new FakeWindowManagerRalvenorTools(), messageBox, ScheduleList, _monitor, _journal, null,
            new RalvenorToolsWrapper(new FakeWindowManagerRalvenorTools()), new ComTlsClient(info.ProgId, info.ProgVer, info.ProgMask, info.fileName, true));
        // Blocks for up to ten seconds until the Programs tab has a list and no refresh is
        // running, so tests start on a loaded tab.
        Assert.True(TestFolder.WaitFor(() => Programs.ProgramItems != null && !Programs.RefreshProgramsInRunning));
    }

    public TestFolder Folder { get; } = new();
    public Settings Settings { get; }
    public ScheduleList ScheduleList { get; }
    public TestQuestions Questions { get; } = new();
    public TestWindowManager Windows { get; }
    public MainViewModel Main { get; }
    public ProgramsViewModel Programs => (ProgramsViewModel)Main.ProgramsViewModel;
    public ScheduleViewModel Schedule => (ScheduleViewModel)Main.ScheduleViewModel;
    public SettingsViewModel SettingsTab => (SettingsViewModel)Main.SettingsViewModel;
    public JournalViewModel Journal => (JournalViewModel)Main.JournalViewModel;
    public ServiceViewModel Service => (ServiceViewModel)Main.ServiceViewModel;
    public static string SettingsFile => File.ReadAllText(SettingsPath);

    public ProgramItemViewModel Program(string id) => Programs.ProgramItems.Single(m => m.ProgramItem.Id == id);

    /// <summary>
    /// Joins the given parts under Folder.Path.
    /// </summary>
    public string TestPath(params string[] parts) => System.IO.Path.Combine([Folder.Path, .. parts]);

    public void Dispose()
    {
        // Everything built on the test folder is disposed before Folder.Dispose deletes that
        // directory.
        _monitor.Dispose();
        _journal.Dispose();
        _source.Dispose();
        Folder.Dispose();
        // Restores the shipped settings text that any test may have overwritten through Save.
        File.WriteAllText(SettingsPath, _shippedSettings);
        foreach (var path in Written.Select(m => System.IO.Path.Combine(IOHelperShared.GetCurrentDirectory(), m)))
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else File.Delete(path);
    }
}

/// <summary>Records every question and information as "caption|text|buttons"; answers from Answers, else the first button offered.</summary>
public sealed class TestQuestions : IUserQuestionsHandler
{
    /// <summary>
    /// A test queues answers ahead; each question consumes one, while informations consume none.
    /// </summary>
    public ConcurrentQueue<MessageBoxButton> Answers { get; } = new();
    public ConcurrentQueue<string> Asked { get; } = new();

    public Task<MessageBoxButton> AskUserNewAsync(string text, string caption, MessageBoxIcon icon, IEnumerable<MessageBoxButton> buttons,
        bool dontAskAgain = false, IntPtr hwnd = default, MessageBoxButton closeButton = MessageBoxButton.Cancel)
    {
        Asked.Enqueue($"{caption}|{text}|{string.Join(",", buttons)}");
        // With no queued answer, the first button offered is returned, or closeButton when none is
        // offered, so a "Yes,No" question gets Yes.
        return Task.FromResult(Answers.TryDequeue(out var answer) ? answer : buttons.DefaultIfEmpty(closeButton).First());
    }

    public Task InformationAsync(string text, string caption, IntPtr hwnd = default) { Asked.Enqueue($"{caption}|{text}|"); return Task.CompletedTask; }

    /// <summary>
    /// Both browse dialogs report a cancel and return the initial value unchanged.
    /// </summary>
    public Task<KeyValuePair<bool, string>> BrowseFolderAsync(string initialPath, string description, bool showNewFolderButton) => Task.FromResult(KeyValuePair.Create(false, initialPath));

    public Task<KeyValuePair<bool, string[]>> BrowseFileAsync(string filter, string defaultExt, bool checkFileExists, string initialFile, bool multiSelect, string title) => Task.FromResult(KeyValuePair.Create(false, new[] { initialFile }));
}

/// <summary>
/// Plays WindowManagerCServiceWpf's part without windows: the same dialog view models with the same
/// arguments; Dialog is what the user does in a dialog (none: closed without a result). The execution
/// window is run as WpfDialogHelper runs it, on one thread that handles the worker's callbacks in
/// order as WPF's dispatcher does, until the work is completed.
/// </summary>
public sealed class TestWindowManager(IMessageBox messageBox) : IWindowManagerCService
{
    /// <summary>
    /// Holds every dialog and execution view model in creation order; execution view models are
    /// added from UiThread threads.
    /// </summary>
    private readonly ConcurrentQueue<ViewModelExt> _shown = new();

    public Action<ViewModelExt> Dialog { get; set; }
    public Action<ExecutionViewModel> OnExecution { get; set; }
    public ViewModelExt[] Shown => _shown.ToArray();
    public ExecutionViewModel[] Executions => Shown.OfType<ExecutionViewModel>().ToArray();

    /// <summary>
    /// The returned task completes when the worker reports completion, or faults after 20 seconds.
    /// </summary>
    public Task RunExecutionWindowAsync(UIInteractionClass ui, ExecutionTask executionTask, ProgramItem[] executionItems,
        ILogJournalContainerDb logJournalContainer, bool autoClose = false, bool stopOnError = true, ViewModelExt parentVm = null)
        => UiThread.Run(() =>
        {
            var vm = new ExecutionViewModel(ui, executionTask, executionItems, logJournalContainer, autoClose, stopOnError);
            _shown.Enqueue(vm);
            // Lets a test inspect or adjust the view model before Run starts the worker.
            OnExecution?.Invoke(vm);
            vm.Run();
            // This condition is what ends UiThread's loop.
            return () => vm.IsWorkerCompleted;
        });

    public Task<bool> ScheduleEditWindow(UIInteractionClass ui, IEnumerable<ScheduleItem> scheduleList, ScheduleItem scheduleItem,
        IEnumerable<ProgramItem> programs, JournalSettings baseJournalSettings, ViewModelExt parentVm = null)
        => Show(new ScheduleEditViewModel(ui, scheduleList, scheduleItem, programs, baseJournalSettings, this, messageBox));

    public Task<SelectProgramsDialogResult> SelectProgramsWindow(UIInteractionClass ui, IEnumerable<ProgramItem> programs,
        IEnumerable<string> selectedPrograms, ViewModelExt parentVm = null)
        => Show(new SelectProgramsViewModel(ui, programs, selectedPrograms));

    public Task<bool> ProxyEditWindow(UIInteractionClass ui, IMessageBox messageBoxService, IAutoRenewIni renewIni,
        bool showSourceType, bool showSourceAddress, ViewModelExt parentVm = null)
        => Show(new ProxySettingsViewModel(messageBoxService, renewIni, showSourceType, showSourceAddress));

    public Task<bool> SendJournalSettingsWindow(UIInteractionClass ui, JournalSettings journalSettings, JournalSettings baseSettings, ViewModelExt parentVm = null)
        => Show(new SendJournalSettingsEditViewModel(journalSettings, baseSettings, messageBox));

    public Task<bool> DistrSettingsWindow(UIInteractionClass ui, DistrSettings distrSettings, bool showIsIndividualSelector,
        bool showModeSelector, ViewModelExt parentVm = null)
        => Show(new DistrSettingsEditViewModel(distrSettings, messageBox, showIsIndividualSelector, showModeSelector));

    public Task SplashShow(string programName) => Task.CompletedTask;
    public void SplashProgress(int progress) { }
    public void SplashStatus(string status) { }
    public void SplashHide() { }

    /// <summary>
    /// Dialog runs synchronously, so whatever it left in DialogResult is returned. When Dialog is
    /// null or returns early, the view model's initial result is returned, as for a window closed
    /// from its title bar.
    /// </summary>
    private Task<T> Show<T>(ViewModelExt<T> vm)
    {
        _shown.Enqueue(vm);
        Dialog?.Invoke(vm);
        return Task.FromResult(vm.DialogResult);
    }

    /// <summary>
    /// As the current SynchronizationContext, it receives every Post on its queue and runs the
    /// posted callbacks one at a time on its own thread.
    /// </summary>
    private sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _queue = new();

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        /// <summary>start runs on the thread and returns the condition that ends it.</summary>
        public static Task Run(Func<Func<bool>> start)
        {
            // Asynchronous continuations keep the awaiting test code from running inline on this
            // thread, where UiThread is the current context.
            var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            new Thread(() =>
            {
                var context = new UiThread();
                SetSynchronizationContext(context);
                try
                {
                    // The deadline is set after start returns, and each take waits at most 50 ms,
                    // so the condition is rechecked often.
                    var (done, until) = (start(), DateTime.Now.AddSeconds(20));
                    while (!done() && DateTime.Now < until)
                        if (context._queue.TryTake(out var work, 50)) work();
                    // done is checked again so completion at the deadline is told apart from a
                    // timeout.
                    if (done()) finished.SetResult();
                    else finished.SetException(new TimeoutException("The execution window's work did not complete."));
                }
                catch (Exception e) { finished.SetException(e); }
            }) { IsBackground = true }.Start();
            return finished.Task;
        }
    }
}
