/*
 * Backs the schedule tab. It wraps each ScheduleItem from the shared ScheduleList in a
 * ScheduleItemViewModel, tracks the grid's multi-selection, and adds, deletes or manually runs
 * schedule items. The ScheduleList and the ObservableCollection are kept in step by hand: adding
 * or deleting touches both, and item edits return through the SaveSchedule callback that each item
 * view model receives. Service status comes from the status monitor's OnStatusChanged event and
 * registration state from the TLS client's OnRegistCheck event; both mainly raise change
 * notifications so computed properties are re-read. A manual run writes a Run record, rechecks
 * registration and hands the item to ScheduleMainRunner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CService.Model;
using CService.Model.Enums;
using CService.Model.Schedule;
using CService.Model.Schedule.Runners;
using CService.Model.ServiceMonitor;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule;
using CService.ViewModels.Entity;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.LogJournals.Containers;
using RalvenorSetup.Model.Shared.MessageBox;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;
using Ralvenor.Model.Shared;
using Ralvenor.Model.Shared.Enums;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.ViewModels;
using Ralvenor.UI.Common.Commands;
using Ralvenor.ComTlsClient;

namespace CService.ViewModels.Tabs
{
    public class ScheduleViewModel : TabViewModelBase
    {
        /// <summary>
        /// Grid-facing mirror of _scheduleList; each entry wraps one ScheduleItem.
        /// </summary>
        private ObservableCollection<ScheduleItemViewModel> _scheduleItems;
        private ScheduleList _scheduleList;
        /// <summary>
        /// Filled only by ResultsSelectionChanged; Delete and Run act on its contents, and RunRun
        /// looks items up in it by name.
        /// </summary>
        private List<ScheduleItemViewModel> _selectedItems;

        private readonly IWindowManagerCService _windowManagerCService;
        private readonly RalvenorSetup.Model.Shared.IWindowManager _windowManagerRalvenorTools;
        private UIInteractionClass _uIInteraction;
        private Func<ProgramList> _getProgramsFunc;
        private Action _refreshProgramItemsFunc;
        private Settings _settings;
        private IServiceStatusMonitor _serviceStatusMonitor;
        private readonly IMessageBox _messageBoxService;
        private readonly IComTlsClient _comTlsClient;
        private readonly Func<IntPtr> _getMainWinHandle;
        private readonly ILogJournalContainerDb _logJournalContainer;


        public ScheduleViewModel(
            UIInteractionClass uIInteraction,
            ScheduleList scheduleList,
            Settings settings,
            IServiceStatusMonitor serviceStatusMonitor,
            IWindowManagerCService windowManagerCService,
            RalvenorSetup.Model.Shared.IWindowManager windowManagerRalvenorTools,
            Func<ProgramList> getProgramsFunc,
            Action refreshProgramItemsFunc,
            IMessageBox messageBoxService,
            IComTlsClient comTlsClient,
            Func<IntPtr> getMainWinHandle,
            ILogJournalContainerDb logJournalContainer)
        {
            _uIInteraction = uIInteraction;
            _scheduleList = scheduleList;
            _settings = settings;
            _windowManagerCService = windowManagerCService;
            _windowManagerRalvenorTools = windowManagerRalvenorTools;
            _getProgramsFunc = getProgramsFunc;
            _refreshProgramItemsFunc = refreshProgramItemsFunc;
            _selectedItems = new List<ScheduleItemViewModel>();
            // Each item view model gets SaveSchedule so its edits go back into _scheduleList. It
            // also gets a getter for the live list rather than a snapshot, so it sees later
            // additions. Items built here receive registration state only when OnRegistCheck
            // fires, whereas AddAsync sets it at once.
            ScheduleItems = new ObservableCollection<ScheduleItemViewModel>(
                _scheduleList.GetSafe()
                .Select(m =>
                {
                    return new ScheduleItemViewModel(
                        m,
                        _windowManagerCService,
                        _uIInteraction,
                        _getProgramsFunc,
                        SaveSchedule,
                        () => _scheduleList.GetSafe(),
                        _settings.JournalSettings);
                }));

            _serviceStatusMonitor = serviceStatusMonitor;
            _messageBoxService = messageBoxService;

            // The handler re-reads the status instead of taking it as an argument. The explicit
            // call after it seeds the initial value, so bindings do not start from the enum
            // default.
            serviceStatusMonitor.OnStatusChanged += () => { ServiceStatus = _serviceStatusMonitor.GetCurrentStatus(); };
            ServiceStatus = _serviceStatusMonitor.GetCurrentStatus();

            _comTlsClient = comTlsClient;
            // Through this subscription each registration check reaches every item view model via
            // _comTlsClient_OnRegistCheck.
            _comTlsClient.OnRegistCheck += _comTlsClient_OnRegistCheck;
            _getMainWinHandle = getMainWinHandle;
            _logJournalContainer = logJournalContainer;
        }

        public bool IsRegistered
        {
            get
            {
                // Read live from the client on every get; mode 1 counts as registered and any
                // other value as not.
                return _comTlsClient.GetMode() == 1;
            }
        }

        /// <summary>
        /// Re-raises the three properties that depend on registration, then pushes the value to
        /// every current item. IsRegistered is read once, so all items get the same value.
        /// </summary>
        private void _comTlsClient_OnRegistCheck()
        {
            OnPropertyChanged(nameof(IsRegistered));
            OnPropertyChanged(nameof(AddTooltip));
            OnPropertyChanged(nameof(IsStartServiceVisible));

            var isRegistered = this.IsRegistered;
            foreach (var item in _scheduleItems)
            {
                item.RegistUpdated(isRegistered);
            }
        }

        public ObservableCollection<ScheduleItemViewModel> ScheduleItems
        {
            get { return _scheduleItems; }
            set { SetAndRaise(ref _scheduleItems, value); }
        }

        /// <summary>
        /// True only with two or more rows selected; a single selection is exposed through
        /// SelectedItem instead.
        /// </summary>
        public bool IsMultiSelection
        {
            get
            {
                return _selectedItems != null && _selectedItems.Count > 1;
            }
        }

        public ScheduleItemViewModel SelectedItem
        {
            get
            {
                // Null both with nothing selected and with several rows, so anything bound to it
                // shows only for exactly one row.
                if (_selectedItems == null || _selectedItems.Count != 1)
                {
                    return null;
                }
                return _selectedItems[0];
            }
            set
            {

            }
        }

        /// <summary>
        /// Takes the grid's selected-items collection as an object and clears first, so a null
        /// argument leaves an empty selection and returns without notifying. It then keeps only
        /// non-null ScheduleItemViewModel entries. Example: selecting rows A and B gives Count 2,
        /// IsMultiSelection true and SelectedItem null.
        /// </summary>
        public void ResultsSelectionChanged(object selectedItems)
        {
            _selectedItems.Clear();
            if (selectedItems == null)
            {
                return;
            }
            foreach (var i in selectedItems as IEnumerable)
            {
                if (i != null)
                {
                    var item = i as ScheduleItemViewModel;
                    if (item != null)
                    {
                        _selectedItems.Add(item);
                    }
                }
            }

            OnPropertyChanged(nameof(this.IsMultiSelection));
            OnPropertyChanged(nameof(this.SelectedItem));
        }

        /// <summary>
        /// A new command is built on each read; it forwards the command parameter to
        /// ResultsSelectionChanged.
        /// </summary>
        public RelayCommand ResultsSelectionChangedCommand { get { return new RelayCommand((m) => { ResultsSelectionChanged(m); }); } }

        /// <summary>
        /// Running maps to the success image and every other status to the warning image.
        /// </summary>
        public string ServiceStatusIcon { get { return $"../../Images/StatusesPRILEDOR/{(_serviceStatus == ServiceStatus.Running ? "success" : "warning")}.png"; } }

        private ServiceStatus _serviceStatus;

        /// <summary>
        /// Each status-derived property is a computed getter with no storage of its own, so the
        /// setter raises all of them. It raises even when the value is unchanged. A new
        /// status-derived property must be added to this list.
        /// </summary>
        public ServiceStatus ServiceStatus
        {
            get { return _serviceStatus; }
            set
            {
                _serviceStatus = value;
                OnPropertyChanged(nameof(ServiceStatus));
                OnPropertyChanged(nameof(ServiceStatusString));
                OnPropertyChanged(nameof(ServiceStatusIcon));
                OnPropertyChanged(nameof(IsServiceRunning));
                OnPropertyChanged(nameof(IsStartServiceVisible));
                OnPropertyChanged(nameof(StartServiceText));
                OnPropertyChanged(nameof(StartServiceToolTip));
            }
        }

        public string ServiceStatusString
        {
            get
            {
                // Fills the localized template with the service display name and the localized
                // text for "ServiceStatus" plus the enum name; for example, Running looks up
                // "ServiceStatusRunning". Any status other than Running appends the not-installed
                // postfix after the period.
                return string.Format(ViewModelLocalizer.GetValue("ServiceStatusString"), CommonInfo.RalvenorCServiceDisplayNameByLang, ViewModelLocalizer.GetValue("ServiceStatus" + ServiceStatus)) + "." + (_serviceStatus != ServiceStatus.Running ? ViewModelLocalizer.GetValue("ServiceStatusStringNotInstalledPostfix") : string.Empty);
            }
        }

        public bool IsServiceRunning { get { return ServiceStatus == ServiceStatus.Running; } }

        private bool _isServiceStarting;

        public string StartServiceText
        {
            get
            {
                // While a start is in progress the "StartP" text takes precedence. Otherwise
                // NotInstalled selects the install text and any other status the start text.
                if (_isServiceStarting)
                {
                    return ViewModelLocalizer.GetValue("StartP");
                }
                return ServiceStatus == ServiceStatus.NotInstalled ? ViewModelLocalizer.GetValue("InstallQ") : ViewModelLocalizer.GetValue("StartQ");
            }
        }

        public string StartServiceToolTip
        {
            get
            {
                return ServiceStatus == ServiceStatus.NotInstalled ? ViewModelLocalizer.GetValue("StartServiceToolTipInstall") : ViewModelLocalizer.GetValue("StartServiceToolTipStart");
            }
        }

        public bool IsStartServiceVisible
        {
            get
            {
                // Needs an admin user, a service that is not running and registration. It is
                // re-raised from both the status setter and the registration handler.
                return RolesHelper.IsUserAdmin() && !IsServiceRunning && IsRegistered;
            }
        }

        public bool IsServiceStarting
        {
            get { return _isServiceStarting; }
            set
            {
                // StartServiceText depends on this flag, so it is raised here as well.
                SetAndRaise(ref _isServiceStarting, value);
                OnPropertyChanged(nameof(StartServiceText));
            }
        }

        public Ralvenor.UI.Common.Commands.RelayCommand StartServiceCommand
        {
            get
            {
                return new Ralvenor.UI.Common.Commands.RelayCommand((m) =>
                {
                    // The command checks admin rights itself rather than relying on
                    // IsStartServiceVisible; a non-admin gets a warning and nothing is started.
                    if (!RolesHelper.IsUserAdmin())
                    {
                        _messageBoxService.ShowAsync(ViewModelLocalizer.GetValue("ServiceView", "WarnAdminRequire"), ViewModelLocalizer.GetValue("Global", "Warning"), Ralvenor.Model.Shared.Enums.MessageBoxIcon.Warning, _getMainWinHandle(), MessageBoxButton.Ok);
                        return;
                    }
                    // The flag is set on a pool thread, installation runs in the next
                    // continuation, and the last continuation clears the flag and rechecks status.
                    // Because the middle step catches its exception, that last step runs whether
                    // installation succeeded or failed.
                    Task.Run(() => IsServiceStarting = true)
                        .ContinueWith((res) =>
                        {
                            try
                            {
                                // The executable follows process bitness: a 64-bit process
                                // registers CService.Service.exe and any other registers
                                // CService.Service32.exe. The path is taken from the current
                                // directory, quoted, and given the /service argument.
                                WinServiceHelper.InstallAndStart("PriledorService", "QUADEVAN-Сервис", $"{CmdHelper.IncludeQuotes(System.IO.Path.Combine(IOHelperShared.GetCurrentDirectory(), (Environment.Is64BitProcess
                                    ? "CService.Service.exe"
                                    : "CService.Service32.exe")), true)} /service");
                            }
                            catch (Exception ex)
                            {
                                // Failures are shown in a message box with the exception text
                                // instead of being rethrown, so the following continuation still
                                // clears the flag.
                                _messageBoxService.ShowAsync(string.Format(ViewModelLocalizer.GetValue("ServiceView", "ErrServiceStart"), ex.Message), ViewModelLocalizer.GetValue("Global", "Error"), Ralvenor.Model.Shared.Enums.MessageBoxIcon.Error, _getMainWinHandle(), MessageBoxButton.Ok);
                            }
                        })
                        .ContinueWith((res) =>
                        {
                            IsServiceStarting = false;
                            _serviceStatusMonitor.ExecuteCheck();
                        });
                    // Runs as soon as the task chain is scheduled, so it reflects the status
                    // before installation; the check in the last continuation picks up the
                    // outcome.
                    _serviceStatusMonitor.ExecuteCheck();
                });
            }
        }

        public RelayCommand OnClickAddCommand { get { return new RelayCommand((m) => { Add(); }); } }

        /// <summary>
        /// Метод добавления новой задачи в расписание (доп.окна)
        /// </summary>
        public async void Add()
        {
            // An async void wrapper so the command can start the operation without awaiting it;
            // exceptions from AddAsync do not reach the command's caller.
            await AddAsync();
        }

        /// <summary>
        /// Метод добавления новой задачи в расписание (доп.окна)
        /// </summary>
        public async System.Threading.Tasks.Task AddAsync()
        {
            // The new item is edited in the window before it is stored. If the window returns
            // false, the item is dropped and neither list changes.
            var newItem = new ScheduleItem(_settings);

            // The window receives the current schedule list and a freshly fetched program list
            // from _getProgramsFunc.
            var res = await _windowManagerCService.ScheduleEditWindow(
                _uIInteraction,
                _scheduleList.GetSafe(),
                newItem,
                _getProgramsFunc(),
                _settings.JournalSettings);
            if (res)
            {
                // The item is added to the model list first, then wrapped and appended to the
                // grid. The new view model is given registration state directly because no
                // OnRegistCheck event has reached it yet.
                _scheduleList.AddSafe(newItem);
                var vm = new ScheduleItemViewModel(
                    newItem,
                    _windowManagerCService,
                    _uIInteraction,
                    _getProgramsFunc,
                    SaveSchedule,
                    () => _scheduleList.GetSafe(),
                    _settings.JournalSettings);
                vm.RegistUpdated(IsRegistered);

                _scheduleItems.Add(vm);
            }
        }

        /// <summary>
        /// Raised from _comTlsClient_OnRegistCheck; when not registered, the add button shows the
        /// not-registered text.
        /// </summary>
        public string AddTooltip
        {
            get
            {
                if (!IsRegistered)
                {
                    return ViewModelLocalizer.GetValue("NotRegisteredTooltip");
                }
                return ViewModelLocalizer.GetValue("AddTooltip");
            }
        }

        /// <summary>
        /// Метод сохранения задачи расписания
        /// </summary>
        private void SaveSchedule(ScheduleItem item)
        {
            // Passed to every item view model as its save callback; writes the edited item back
            // into the shared list.
            _scheduleList.UpdateItem(item);
        }

        public RelayCommand DeleteCommand { get { return new RelayCommand((m) => { Delete(); }); } }

        /// <summary>
        /// Метод удаления задачи из расписания
        /// </summary>
        public async void Delete()
        {
            // Same fire-and-forget wrapper pattern as Add.
            await DeleteAsync();
        }

        /// <summary>
        /// Метод удаления задачи из расписания
        /// </summary>
        public async Task DeleteAsync()
        {
            // With nothing selected, no question is asked and nothing is removed.
            var needDelete = _selectedItems.Count > 0;
            if (needDelete)
            {
                // The confirmation text includes the selection count. Only an explicit Yes
                // deletes; any other answer keeps all items.
                needDelete = (await _uIInteraction.UserQuestionsHandler.AskUserNewAsync(string.Format(ViewModelLocalizer.GetValue("DeleteConfirm"), _selectedItems.Count), ViewModelLocalizer.GetValue("Global", "Confirm"), Ralvenor.Model.Shared.Enums.MessageBoxIcon.Question, new List<MessageBoxButton>() { MessageBoxButton.Yes, MessageBoxButton.No }, hwnd: _getMainWinHandle()) == MessageBoxButton.Yes);
            }
            if (needDelete)
            {
                // Iterates an array copy, so any change to _selectedItems while rows are removed
                // cannot break the loop. Each item leaves the model list and then the grid.
                foreach (var selectedItem in _selectedItems.ToArray())
                {
                    _scheduleList.RemoveSafe(selectedItem.ScheduleItem);
                    ScheduleItems.Remove(selectedItem);
                }
                // Clearing afterwards leaves no references to removed items in the selection.
                _selectedItems.Clear();
            }
        }

        /// <summary>
        /// Column headers are localized strings looked up on every get.
        /// </summary>
        public string NameColumn
        {
            get
            {
                return ViewModelLocalizer.GetValue("NameColumn");
            }
        }

        public string RenewTypeColumn
        {
            get
            {
                return ViewModelLocalizer.GetValue("RenewTypeColumn");
            }
        }

        public string TaskColumn
        {
            get
            {
                return ViewModelLocalizer.GetValue("TaskColumn");
            }
        }

        public string TimeColumn
        {
            get
            {
                return ViewModelLocalizer.GetValue("TimeColumn");
            }
        }

        public string AdditParamsColumn
        {
            get
            {
                return ViewModelLocalizer.GetValue("AdditParamsColumn");
            }
        }

        public string OnColumn
        {
            get
            {
                return ViewModelLocalizer.GetValue("OnColumn");
            }
        }

        public Ralvenor.UI.Common.Commands.RelayCommand RunCommand
        {
            get
            {
                return new Ralvenor.UI.Common.Commands.RelayCommand((m) => { Run(); });
            }
        }

        public async void Run()
        {
            await RunAsync();
        }

        public async Task RunAsync()
        {
            // Does nothing without a selection. Each selected item becomes a ProgramItem whose
            // NameRu and Id are the item's name. The execution window is given RunRun as its
            // action, and RunRun maps the ProgramItem it receives back to a selected item by Name.
            if (_selectedItems.Any())
            {
                await _windowManagerCService.RunExecutionWindowAsync(
                    _uIInteraction,
                    new ExecutionTask()
                    {
                        Name = ViewModelLocalizer.GetValue("ExecutionTasksTitle"),
                        FirstAction = new ExecutionAction()
                        {
                            Name = ViewModelLocalizer.GetValue("ActionExec"),
                            RunAction = RunRun,
                        },
                    },
                    _selectedItems.Select(m => new ProgramItem() { NameRu = m.Name, Id = m.Name }).ToArray(),
                    _logJournalContainer,
                    false,
                    false);
            }
        }

        private void RunRun(UIInteractionClass actionUIInteraction, ProgramItem programItem, IntPtr execWinHandle)
        {
            // The record is marked as not from the service, with Started status. The schedule item
            // is found by matching names within the current selection, so two selected items with
            // the same name both resolve to the first.
            var run = new Run()
            {
                StartDate = DateTime.Now,
                IsService = false,
                ScheduleItem = _selectedItems.FirstOrDefault(m => string.Equals(m.Name, programItem.Name))?.ScheduleItem,
                Comment = "Manual run",
                Status = RunStatusEnum.Started
            };
            // With no match, an error goes to the execution window's message handler and no record
            // is written.
            if (run.ScheduleItem == null)
            {
                actionUIInteraction.ResultMessagesHandler.HandleMessage($"Task {programItem.Name} not found in task list.", ResultMessageType.Error);
                return;
            }
            // The Started record is written before the registration check, so a refused run still
            // leaves a record, which is then ended as Failed.
            run.Write();

            // Registration is checked afresh without progress display, rather than relying on the
            // cached state behind IsRegistered.
            _comTlsClient.CheckRegistration(hasProgress: false);
            if (_comTlsClient.GetMode() == 1)
            {
                run.Status = RunStatusEnum.Running;
                run.Write();

                // The runner gets its own program list, loaded with automatic interaction, instead
                // of the tab's _getProgramsFunc.
                Func<Task<ProgramList>> getProgsFunc = async () =>
                {
                    var uIInteraction = UIInteractionClass.Auto;
                    var progList = new ProgramList(_settings, true);
                    await progList.Load(uIInteraction, null, false, null);
                    return progList;
                };

                // The program list is loaded fresh with Auto interaction and fetched synchronously
                // through GetResult.
                new ScheduleMainRunner(
                    actionUIInteraction,
                    run.ScheduleItem,
                    run,
                    _logJournalContainer,
                    () => getProgsFunc().ConfigureAwait(false).GetAwaiter().GetResult(),
                    () => _settings,
                    _windowManagerRalvenorTools,
                    false,
                    false)
                    .Run();
                // Only schedule types other than Run and ExecuteApp trigger a refresh of the
                // program items.
                if (run.ScheduleItem.ScheduleType != ScheduleItemTypeEnum.Run && run.ScheduleItem.ScheduleType != ScheduleItemTypeEnum.ExecuteApp)
                {
                    _refreshProgramItemsFunc();
                }

                // The record is ended as Succeed once the runner's Run call returns.
                run.End(RunStatusEnum.Succeed);
            }
            else
            {
                run.End(RunStatusEnum.Failed, "Not registered");
                actionUIInteraction.ResultMessagesHandler.HandleMessage($"Not registered", ResultMessageType.Error);
            }
        }
    }
}
