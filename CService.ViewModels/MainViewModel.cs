/*
 * View model for the main window. The constructor subscribes to the client's registration check
 * and the service status monitor, then builds five tab view models in an array indexed by
 * TabIndex. The tabs share the settings, message box and client objects, plus closures that read
 * the window handle and dispatcher action at call time. The handle stays zero until
 * SetWindowHandle runs, which opens the client, checks registration and starts auto-renew. Leaving
 * the Settings tab or confirming exit saves settings. Status or registration changes re-raise
 * every property derived from them.
 */
using RalvenorSetup.Model.Shared.LogJournals.Containers;
using CService.Model.ServiceMonitor;
using CService.ViewModels.Enums;
using CService.ViewModels.Tabs;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using System.Windows.Input;
using static CService.Model.Shared.CServiceCommonInfo;
using static RalvenorSetup.Model.Shared.CommonInfo;
using System.Net.NetworkInformation;
using Ralvenor.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.MessageBox;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Helpers;
using System.IO;
using NLog;
using Ralvenor.ComTlsClient;
using static Ralvenor.ComTlsClient.IComTlsClient;
using CService.Model.Schedule;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.RalvenorToolsWrappers;
using CService.Model.Shared;

namespace CService.ViewModels
{
    public class MainViewModel : Ralvenor.UI.Common.ViewModels.ViewModelExt
    {
        private UIInteractionClass _uIInteraction;
        private IWindowManagerCService _windowManagerCService;
        private IMessageBox _messageBoxService;
        private Settings _settings;
        private IComTlsClient _comTlsClient;
        /// <summary>
        /// Zero until SetWindowHandle runs. Tabs receive a lambda that reads this field rather than
        /// its value, so they see the real handle once it is set.
        /// </summary>
        private nint _mainWinHandle = nint.Zero;
        readonly IServiceStatusMonitor _serviceStatusMonitor;
        readonly IRalvenorToolsWrapper _ralvenorTools;

        public event EventHandler? OnRequestClose;

        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        public MainViewModel(
            Settings settings,
            UIInteractionClass uIInteraction,
            IWindowManagerCService windowManagerCService,
            RalvenorSetup.Model.Shared.IWindowManager windowManagerRalvenorTools,
            IMessageBox messageBoxService,
            ScheduleList scheduleList,
            IServiceStatusMonitor serviceStatusMonitor,
            ILogJournalContainerDb logJournalContainer,
            IHelpService helpService,
            IRalvenorToolsWrapper ralvenorTools,
            IComTlsClient comTlsClient)
        {
            _comTlsClient = comTlsClient;
            // Each registration check re-raises the header, IsRegistered and start-button
            // visibility, since all three depend on GetMode.
            _comTlsClient.OnRegistCheck += _comTlsClient_OnRegistCheck;

            _settings = settings;
            _uIInteraction = uIInteraction;
            _windowManagerCService = windowManagerCService;
            _messageBoxService = messageBoxService;
            _serviceStatusMonitor = serviceStatusMonitor;
            // The monitor is enabled before the handler is attached and the first status is read.
            _serviceStatusMonitor.Enable();
            // The event carries no data, so the handler re-reads the monitor's current status and
            // pushes it through the ServiceStatus setter to raise the dependent properties.
            serviceStatusMonitor.OnStatusChanged += () => { ServiceStatus = _serviceStatusMonitor.GetCurrentStatus(); };
            // Reads the status once now, so bindings show a real value before the monitor raises
            // its first change.
            ServiceStatus = _serviceStatusMonitor.GetCurrentStatus();
            _ralvenorTools = ralvenorTools;

            // RunDispAction is passed as a lambda because the host assigns the property after
            // construction; a direct value would capture null.
            var programsVm = new ProgramsViewModel(_uIInteraction, _messageBoxService, _windowManagerCService, windowManagerRalvenorTools, _settings, logJournalContainer, _comTlsClient, () => _mainWinHandle, this, () => RunDispAction);
            // The schedule and journal tabs read the program list through this function, so each
            // call returns the programs tab's current list.
            LoadProgramsFunc = () => programsVm.Programs;

            // Slots are addressed by TabIndex cast to int, so the five tab values must fall within
            // 0..4 or the assignments below would throw.
            ViewModels = new TabViewModelBase[5];
            ViewModels[(int)TabIndex.Programs] =
                programsVm;
            ViewModels[(int)TabIndex.Schedule] =
                new ScheduleViewModel(_uIInteraction, scheduleList, _settings, serviceStatusMonitor, _windowManagerCService, windowManagerRalvenorTools, LoadProgramsFunc, () => programsVm.RefreshProgramItems(), _messageBoxService, _comTlsClient, () => _mainWinHandle, logJournalContainer);
            ViewModels[(int)TabIndex.Settings] =
                new SettingsViewModel(_settings, _messageBoxService, () => _mainWinHandle, _comTlsClient);
            ViewModels[(int)TabIndex.Journal] =
                new JournalViewModel(logJournalContainer, LoadProgramsFunc);
            ViewModels[(int)TabIndex.Service] =
                new ServiceViewModel(_uIInteraction, _messageBoxService, helpService, serviceStatusMonitor, ralvenorTools, _comTlsClient, () => _mainWinHandle);
            // _selectedTab starts as None, so this assignment passes the setter's inequality check
            // and runs ChangeTab, which marks the programs tab as selected.
            SelectedTab = TabIndex.Programs;
        }

        public override bool IsMainWindow => true;

        /// <summary>
        /// Built from three parts: the display name, a version part only when Version is non-empty,
        /// and a no-registration suffix unless GetMode returns 1. Example: version 2.7 in mode 0
        /// gives the name, " (Version 2.07)", then the suffix.
        /// </summary>
        public string WindowHeader => $"{RalvenorCServiceDisplayNameByLang}"
                                    + (string.IsNullOrWhiteSpace(Version) ? string.Empty : $" ({ViewModelLocalizer.GetValue("Version")} {Version})")
                                    + (_comTlsClient.GetMode() == 1 ? string.Empty : $" {ViewModelLocalizer.GetValue("WindowHeaderNoLic")}");
        public string WindowTitle => RalvenorCServiceDisplayNameByLang;

        private static string Version
        {
            get
            {
                try
                {
                    var v = System
                        .Reflection
                        .Assembly
                        .GetEntryAssembly()
                        .GetName()
                        .Version;
                    // The minor number is padded to two digits: 2.7 becomes "2.07", and 2.12 stays
                    // "2.12".
                    string minor = v.Minor.ToString();
                    if (minor.Length < 2) { minor = "0" + minor; }
                    return $"{v.Major}.{minor}";
                }
                catch
                {
                    // whatever happens, this app view model is shown during app init, and this Version property is obviously applied during init,
                    // so: no errors are preferred here
                }
                // Reached only when reading the assembly version throws, so the header then drops
                // its version part.
                return string.Empty;
            }
        }

        /// <summary>
        /// Must run once the window exists. The handle is stored first because the client, the
        /// tools wrapper and the tab dialogs all read it.
        /// </summary>
        public void SetWindowHandle(nint handle)
        {
            _mainWinHandle = handle;
            // Opens the client with the real handle before CheckRegistration, which uses the
            // client.
            _comTlsClient.Open(_mainWinHandle, 0);
            _comTlsClient.CheckRegistration(true, true, string.Format(ViewModelLocalizer.GetValue("NotRegisteredMsg"), CompanyNameShortByLang));
            logger.Info("Вызов _ralvenorTools.SetApplicationHandle");
            _ralvenorTools.SetApplicationHandle(_mainWinHandle);
            logger.Info("Вызов _ralvenorTools.AutoRenewEx");
            // Auto-renew runs from the application's current directory, only after the tools
            // wrapper has received the window handle.
            _ralvenorTools.AutoRenewEx(IOHelperShared.GetCurrentDirectory(), 0);
            logger.Info("Вызов _ralvenorTools.AutoRenewEx завершен");

        }


        /// <summary>
        /// Assigned by the host after construction. ProgramsViewModel reads it through a closure.
        /// </summary>
        public Action<Action>? RunDispAction { get; set; }

        public Func<Model.ProgramList> LoadProgramsFunc { get; }

        private TabViewModelBase[] ViewModels { get; }

        /// <summary>
        /// Each read builds a new command. Exit runs on the thread pool with invokeClose set, so
        /// OnRequestClose is raised only after the user confirms.
        /// </summary>
        public ICommand OnClickCancelCommand
        {
            get => new RelayCommand(_ =>
            {
                Task.Run(() => Exit(true));
            });
        }

        /// <summary>
        /// Returns false for any answer other than Yes and leaves the window open. On Yes, settings
        /// are saved before the close event. Passing invokeClose as false lets a caller that is
        /// already closing get true without raising the event again.
        /// </summary>
        public async Task<bool> Exit(bool invokeClose)
        {
            if (await _uIInteraction.UserQuestionsHandler.AskUserNewAsync(ViewModelLocalizer.GetValue("Messages","ExitMessage"),
                ViewModelLocalizer.GetValue("Global","Confirm"),
                MessageBoxIcon.Question,
                [MessageBoxButton.Yes, MessageBoxButton.No],
                false,
                _mainWinHandle,
                MessageBoxButton.Cancel) != MessageBoxButton.Yes)
            {
                return false;
            }
            _settings.Save();
            if (invokeClose)
            {
                OnRequestClose?.Invoke(this, new EventArgs());
            }
            return true;
        }

        /// <summary>
        /// Starts as None so the constructor's first assignment of Programs counts as a change.
        /// </summary>
        private TabIndex _selectedTab = TabIndex.None;
        public TabIndex SelectedTab
        {
            get => _selectedTab;
            set
            {
                // Settings are saved while _selectedTab still holds the old tab. The field is
                // updated only after ChangeTab. PropertyChanged is raised even when the value is
                // unchanged.
                if (_selectedTab != value)
                {
                    if (_selectedTab == TabIndex.Settings) //при переключении со вкладки Установки сохраняем настройки
                    {
                        SaveSettingsIfNeeded();
                    }

                    ChangeTab(value);

                    _selectedTab = value;
                }
                OnPropertyChanged(nameof(SelectedTab));
            }
        }

        /// <summary>
        /// Saves when either the settings tab or its renew sub-settings changed, then resets both
        /// flags so the next tab switch does not save again. The cast holds because the constructor
        /// puts a SettingsViewModel in that slot.
        /// </summary>
        private void SaveSettingsIfNeeded()
        {
            if (SettingsViewModel.IsChanged || (SettingsViewModel as SettingsViewModel).RenewSettings.IsChanged) //при переключении со вкладки Настройки сохраняем настройки по мере необходимости
            {
                _settings.Save();
                SettingsViewModel.ResetChangeDetecton();
                (SettingsViewModel as SettingsViewModel).RenewSettings.ResetChangeDetecton();
            }
        }

        public TabViewModelBase ProgramsViewModel => ViewModels[(int)TabIndex.Programs];
        public TabViewModelBase ScheduleViewModel => ViewModels[(int)TabIndex.Schedule];
        public TabViewModelBase SettingsViewModel => ViewModels[(int)TabIndex.Settings];
        public TabViewModelBase JournalViewModel => ViewModels[(int)TabIndex.Journal];
        public TabViewModelBase ServiceViewModel => ViewModels[(int)TabIndex.Service];

        private void ChangeTab(TabIndex selectedTabIndex)
        {
            // Clears every selected tab first, so at most one tab is selected after the call.
            var activeTabs = ViewModels.Where(m => m.IsSelected);
            if (activeTabs.Any())
            {
                foreach (var tab in activeTabs) tab.IsSelected = false;
            }
            // Any value beyond the array selects no tab.
            if ((int)selectedTabIndex < ViewModels.Length)
            {
                ViewModels[(int)selectedTabIndex].IsSelected = true;
            }
            // All five tab properties are raised so that bindings re-read each tab's IsSelected
            // state.
            OnPropertyChanged(nameof(ProgramsViewModel));
            OnPropertyChanged(nameof(ScheduleViewModel));
            OnPropertyChanged(nameof(SettingsViewModel));
            OnPropertyChanged(nameof(JournalViewModel));
            OnPropertyChanged(nameof(ServiceViewModel));
        }

        public string StateWindowButton
        {
            get
            {
                return _isMinimized ? @"Images/MaximizeWindowButton.png" : @"Images/MinimizeWindowButton.png";
            }
        }

        public string MinimizeMaximizeTooltip
        {
            get
            {
                return ViewModelLocalizer.GetValue(_isMinimized ? "MaximizeTooltip" : "MinimizeToWindowTooltip");
            }
        }

        private bool _isMinimized;

        /// <summary>
        /// Raises the icon and tooltip properties only when the minimized state actually changes.
        /// </summary>
        public void ChangeWindowState(bool IsMinimized)
        {
            if (_isMinimized != IsMinimized)
            {
                _isMinimized = IsMinimized;
                OnPropertyChanged(nameof(StateWindowButton));
                OnPropertyChanged(nameof(MinimizeMaximizeTooltip));
            }
        }

        /// <summary>
        /// Only Running shows the success icon; every other status shows the error icon.
        /// </summary>
        public string ServiceStatusIcon => $"Images/StatusesPRILEDOR/{(ServiceStatus == ServiceStatus.Running ? "success" : "error")}.png";

        private ServiceStatus _serviceStatus;
        /// <summary>
        /// The setter raises events without an equality check, so each monitor event refreshes
        /// every status-derived property.
        /// </summary>
        public ServiceStatus ServiceStatus
        {
            get => _serviceStatus;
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

        /// <summary>
        /// The localization key is built from the enum name, so a Stopped status reads
        /// "ServiceStatusStopped". The result is the formatted text, then ".", then the postfix
        /// whenever the status is anything other than Running.
        /// </summary>
        public string ServiceStatusString => string.Format(ViewModelLocalizer.GetValue("ServiceStatusString"), RalvenorCServiceDisplayNameByLang, ViewModelLocalizer.GetValue($"ServiceStatus{ServiceStatus}")) + "." + (ServiceStatus == ServiceStatus.Running ? string.Empty : ViewModelLocalizer.GetValue("ServiceStatusStringNotInstalledPostfix"));

        public bool IsServiceRunning => ServiceStatus == ServiceStatus.Running;

        private bool _isServiceStarting;

        /// <summary>
        /// The in-progress text takes priority. After it, NotInstalled selects the install text and
        /// any other status selects the start text.
        /// </summary>
        public string StartServiceText => _isServiceStarting
                                        ? ViewModelLocalizer.GetValue("StartP")
                                        : ServiceStatus == ServiceStatus.NotInstalled 
                                            ? ViewModelLocalizer.GetValue("InstallQ") 
                                            : ViewModelLocalizer.GetValue("StartQ");

        public string StartServiceToolTip => ServiceStatus == ServiceStatus.NotInstalled 
                                ? ViewModelLocalizer.GetValue("StartServiceToolTipInstall") 
                                : ViewModelLocalizer.GetValue("StartServiceToolTipStart");

        /// <summary>
        /// The admin check runs on every read. The start button shows only for an admin, when the
        /// service is not running and registration mode is 1.
        /// </summary>
        public bool IsStartServiceVisible => RolesHelper.IsUserAdmin() && !IsServiceRunning && IsRegistered;

        /// <summary>
        /// StartServiceText depends on this flag, so it is raised as well.
        /// </summary>
        public bool IsServiceStarting
        {
            get => _isServiceStarting;
            set
            {
                SetAndRaise(ref _isServiceStarting, value);
                OnPropertyChanged(nameof(StartServiceText));
            }
        }


        /// <summary>
        /// A non-admin user gets a warning and nothing else happens. Otherwise the chain sets the
        /// busy flag, installs and starts the service, then clears the flag and rechecks the
        /// status.
        /// </summary>
        public RelayCommand StartServiceCommand => new RelayCommand(_ =>
        {
            if (!RolesHelper.IsUserAdmin())
            {
                _ = _messageBoxService.ShowAsync(ViewModelLocalizer.GetValue("ServiceView","WarnAdminRequire"),
                    ViewModelLocalizer.GetValue("Global","Warning"), MessageBoxIcon.Warning, _mainWinHandle,
                        MessageBoxButton.Ok);
                return;
            }
            // Each continuation runs whether or not the previous step failed, so the busy flag is
            // cleared even after an install error.
            _ = Task.Run(() => IsServiceStarting = true)
                .ContinueWith((_) =>
                {
                    try
                    {
                        // The executable is chosen by process bitness, and its full path is quoted
                        // and followed by the /service argument.
                        WinServiceHelper.InstallAndStart("PriledorService", "QUADEVAN-Сервис",
                            $"{CmdHelper.IncludeQuotes(Path.Combine(IOHelperShared.GetCurrentDirectory(), Environment.Is64BitProcess ? "CService.Service.exe" : "CService.Service32.exe"), true)} /service"
                        );
                    }
                    catch (Exception ex)
                    {
                        // Install or start errors are shown to the user and not rethrown, so the
                        // final continuation still runs.
                        _ = _messageBoxService.ShowAsync(String.Format(ViewModelLocalizer.GetValue("ServiceView","ErrServiceStart"), ex.Message),
                            ViewModelLocalizer.GetValue("Global","Error"), MessageBoxIcon.Error, _mainWinHandle,
                                MessageBoxButton.Ok);
                    }
                })
                .ContinueWith((_) => { IsServiceStarting = false; _serviceStatusMonitor.ExecuteCheck(); });
            // Runs right away without waiting for the chain. The chain's last step checks again
            // after the install finishes.
            _serviceStatusMonitor.ExecuteCheck();
        });


        /// <summary>
        /// Mode 1 counts as registered. Any other mode hides the start button and adds the header
        /// suffix.
        /// </summary>
        public bool IsRegistered => _comTlsClient.GetMode() == 1;

        private void _comTlsClient_OnRegistCheck()
        {
            RaisePropertyChanged(nameof(WindowHeader));
            OnPropertyChanged(nameof(IsRegistered));
            OnPropertyChanged(nameof(IsStartServiceVisible));
        }

        /// <summary>
        /// Base pack URI for the tab icons below.
        /// </summary>
        private readonly string TabIconsPath = "pack://application:,,,/CService.UI.WPF;component/Images/TabsPRILEDOR";

        public string TabIconPrograms => $"{TabIconsPath}/Programs.png";

        public string TabIconSchedule => $"{TabIconsPath}/Schedule.png";

        public string TabIconSettings => $"{TabIconsPath}/Settings.png";

        public string TabIconJournal => $"{TabIconsPath}/Journal.png";

        public string TabIconService => $"{TabIconsPath}/Service.png";

        public string CServiceIcon => "pack://application:,,,/CService.UI.WPF;component/Images/PRILEDOR/cservice.png";
    }
}
