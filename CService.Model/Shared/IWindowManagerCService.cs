/*
 * Declares the desktop program's windows as tasks, so model code can open dialogs and await them
 * without knowing the UI. Each dialog takes the caller's UIInteractionClass. The splash members
 * are meant for a show, update, hide sequence around start-up work.
 */
using CService.Model.Shared.DialogResults;
using CService.Model.Shared.Schedule;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.LogJournals.Containers;
using RalvenorSetup.Model.Shared.UIInteraction;

namespace CService.Model.Shared;

/// <summary>The program's dialogs; a null parentVm means the main window owns the dialog.</summary>
public interface IWindowManagerCService
{
    /// <summary>
    /// The journal container is passed in so the window can write the run's messages. By default
    /// the window stays open when done and stops at the first error.
    /// </summary>
    Task RunExecutionWindowAsync(UIInteractionClass ui, ExecutionTask executionTask, ProgramItem[] executionItems,
        ILogJournalContainerDb logJournalContainer, bool autoClose = false, bool stopOnError = true, ViewModelExt parentVm = null);

    Task<bool> ScheduleEditWindow(UIInteractionClass ui, IEnumerable<ScheduleItem> scheduleList, ScheduleItem scheduleItem,
        IEnumerable<ProgramItem> programs, JournalSettings baseJournalSettings, ViewModelExt parentVm = null);

    Task<SelectProgramsDialogResult> SelectProgramsWindow(UIInteractionClass ui, IEnumerable<ProgramItem> programs,
        IEnumerable<string> selectedPrograms, ViewModelExt parentVm = null);

    Task<bool> ProxyEditWindow(UIInteractionClass ui, IMessageBox messageBoxService, IAutoRenewIni renewIni,
        bool showSourceType, bool showSourceAddress, ViewModelExt parentVm = null);

    /// <summary>
    /// journalSettings is the copy being edited. baseSettings is shown beside it as the values it
    /// falls back to.
    /// </summary>
    Task<bool> SendJournalSettingsWindow(UIInteractionClass ui, JournalSettings journalSettings, JournalSettings baseSettings,
        ViewModelExt parentVm = null);

    Task<bool> DistrSettingsWindow(UIInteractionClass ui, DistrSettings distrSettings, bool showIsIndividualSelector,
        bool showModeSelector, ViewModelExt parentVm = null);

    /// <summary>
    /// Only showing is awaited. Progress, status and hide return at once, so the caller must await
    /// SplashShow before updating.
    /// </summary>
    Task SplashShow(string programName);
    void SplashProgress(int progress);
    void SplashStatus(string status);
    void SplashHide();
}
