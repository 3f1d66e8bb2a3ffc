/*
 * Implements the window manager by building a view model and a matching WPF window for each
 * dialog, pairing them through WpfDialogHelper with an owner view model, and showing the dialog
 * modally. Each dialog method queues that work onto the calling thread's dispatcher with
 * InvokeAsync. It returns the helper's DialogResult once the modal window has closed, except the
 * execution window, which returns nothing. When no parent view model is passed, MainVm serves as
 * owner. The splash methods forward to the tools wrapper; only SplashShow goes through the
 * dispatcher, and the others call the wrapper directly on the caller's thread.
 */
using CService.Model.Shared;
using CService.Model.Shared.DialogResults;
using CService.Model.Shared.Schedule;
using CService.UI.WPF.Windows;
using CService.ViewModels;
using CService.ViewModels.Window;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Wpf;
using RalvenorSetup.Model.Shared.RalvenorToolsWrappers;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.LogJournals.Containers;
using RalvenorSetup.Model.Shared.UIInteraction;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CService.UI.WPF
{
    public class WindowManagerCServiceWpf : IWindowManagerCService
    {
        private readonly IMessageBox _messageBoxService;
        private readonly IRalvenorToolsWrapper _ralvenorTools;

        public WindowManagerCServiceWpf(IMessageBox messageBoxService, IRalvenorToolsWrapper ralvenorTools)
        {
            _messageBoxService = messageBoxService;
            _ralvenorTools = ralvenorTools;
        }

        /// <summary>
        /// Fallback owner for every dialog opened without an explicit parentVm; as an auto property
        /// it stays null until something assigns it.
        /// </summary>
        public Ralvenor.UI.Common.ViewModels.ViewModelExt MainVm
        {
            get; set;
        }

        public async Task RunExecutionWindowAsync(UIInteractionClass uiInteraction, ExecutionTask executionTask, ProgramItem[] executionItems, ILogJournalContainerDb logJournalContainer, bool autoClose = false, bool stopOnError = true, Ralvenor.UI.Common.ViewModels.ViewModelExt parentVm = null)
        {
            // Dispatcher.CurrentDispatcher belongs to the calling thread, so the window is created
            // on that thread, and the awaited task completes only after ShowDialog returns.
            await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                // autoClose and stopOnError go straight to the view model; the window itself only
                // reacts to the view model's close request.
                var winModel = new ExecutionViewModel(uiInteraction, executionTask, executionItems, logJournalContainer, autoClose, stopOnError);
                var winView = new ExecutionWindow();
                var diag = new WpfDialogHelper<ExecutionViewModel>(winModel, winView, parentVm ?? MainVm);
                diag.ShowDialog();
            });
        }

        public async Task<bool> ScheduleEditWindow(UIInteractionClass uiInteraction,
            System.Collections.Generic.IEnumerable<ScheduleItem> scheduleList, ScheduleItem scheduleItem,
            System.Collections.Generic.IEnumerable<ProgramItem> programs,
            JournalSettings baseJournalsettings,
            Ralvenor.UI.Common.ViewModels.ViewModelExt parentVm = null)
        {
            return await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                // This manager passes itself into the schedule view model, so the schedule editor
                // can open further dialogs through the same manager and owner fallback.
                var winModel = new ScheduleEditViewModel(uiInteraction, scheduleList, scheduleItem, programs, baseJournalsettings, this, _messageBoxService);
                var winView = new ScheduleEditWindow();
                var diag = new WpfDialogHelper<ScheduleEditViewModel>(winModel, winView, parentVm ?? MainVm);
                // The DialogResult of the helper's returned value becomes the bool result of the
                // task.
                return diag.ShowDialog().DialogResult;
            });
        }

        public async Task<SelectProgramsDialogResult> SelectProgramsWindow(UIInteractionClass uiInteraction, System.Collections.Generic.IEnumerable<ProgramItem> programs, System.Collections.Generic.IEnumerable<string> selectedPrograms, Ralvenor.UI.Common.ViewModels.ViewModelExt parentVm = null)
        {
            return await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                var winModel = new SelectProgramsViewModel(uiInteraction, programs, selectedPrograms);
                var winView = new SelectProgramsWindow();
                var diag = new WpfDialogHelper<SelectProgramsViewModel>(winModel, winView, parentVm ?? MainVm);
                return diag.ShowDialog().DialogResult;
            });
        }

        public async Task<bool> ProxyEditWindow(UIInteractionClass uiInteraction, IMessageBox messageBoxService, IAutoRenewIni renewIni, bool showSourceType, bool showSourceAddress, Ralvenor.UI.Common.ViewModels.ViewModelExt parentVm = null)
        {
            return await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                // Unlike the other editors, this one receives the message box service supplied by
                // the caller instead of the injected field.
                var winModel = new ProxySettingsViewModel(messageBoxService, renewIni, showSourceType, showSourceAddress);
                var winView = new ProxySettingsWindow();
                var diag = new WpfDialogHelper<ProxySettingsViewModel>(winModel, winView, parentVm ?? MainVm);
                return diag.ShowDialog().DialogResult;
            });
        }

        public async Task<bool> SendJournalSettingsWindow(UIInteractionClass uiInteraction, JournalSettings journalSettings, JournalSettings baseSettings, Ralvenor.UI.Common.ViewModels.ViewModelExt parentVm = null)
        {
            return await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                // Both the settings being edited and the base settings reach the view model,
                // together with the injected message box service.
                var model = new SendJournalSettingsEditViewModel(journalSettings, baseSettings, _messageBoxService);
                var view = new SendJournalSettingsEditWindow();
                var diag = new WpfDialogHelper<SendJournalSettingsEditViewModel>(model, view, parentVm ?? MainVm);

                return diag.ShowDialog().DialogResult;
            });
        }

        public async Task<bool> DistrSettingsWindow(UIInteractionClass uiInteraction, DistrSettings distrSettings, bool showIsIndividualSelector, bool showModeSelector, Ralvenor.UI.Common.ViewModels.ViewModelExt parentVm = null)
        {
            return await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                // showIsIndividualSelector and showModeSelector are handed to the view model
                // unchanged.
                var model = new DistrSettingsEditViewModel(distrSettings, _messageBoxService, showIsIndividualSelector, showModeSelector);
                var view = new DistrSettingsEditWindow();
                var diag = new WpfDialogHelper<DistrSettingsEditViewModel>(model, view, parentVm ?? MainVm);

                return diag.ShowDialog().DialogResult;
            });
        }

        public async Task SplashShow(string programName)
        {
            await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                // The splash is started from the calling thread's dispatcher, and the remaining
                // arguments are fixed here.
                _ralvenorTools.SplashShow(programName, 10_000, false);
            });
        }

        public void SplashProgress(int progress)
        {
            // Progress uses the wrapper's synchronous call. Like the status and hide calls, it
            // runs on the caller's thread without the dispatcher.
            _ralvenorTools.SplashProgressSync(progress);
        }

        public void SplashStatus(string status)
        {
            _ralvenorTools.SplashStatus(status);
        }

        public void SplashHide()
        {
            _ralvenorTools.SplashHide();
        }
    }
}
