/*
 * Lists programs on a tab, wraps each one in a ProgramItemViewModel, filters them by search text
 * and installed state, and runs renew, download, check, repair, install, distribution-building and
 * rates tasks. Most task methods first ask CheckConflicts whether scheduled runs clash. They then
 * give the window manager an ExecutionTask with one or two per-program actions, reload the
 * affected rows, and may clean saved files in the background. Most Run* workers point the tools
 * window manager at the execution window handle and reset it to zero in finally. Loading and
 * refreshing share RefreshProgramsInRunning, so a second call returns at once while one runs.
 * Registration state comes from the TLS client and is pushed to every row when its check event
 * fires.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Timers;
using Ralvenor.Exceptions;
using CService.Model;
using CService.Model.DAL;
using CService.Model.Rates;
using CService.Model.Shared;
using CService.Model.Shared.Schedule;
using CService.ViewModels.Entity;
using Ralvenor.Model.Shared.Enums;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.Ini;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.LogJournals.Containers;
using RalvenorSetup.Model.Shared.MessageBox;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.ForAuto;
using RalvenorSetup.Model.Shared.UIInteraction.Interfaces;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;
using RalvenorTools.Model.Setup.Starters;
using RalvenorTools.Model.Shared;
using RalvenorTools.Model.Shared.Enums;
using RalvenorTools.Model.Shared.ProgramInfo;
using RalvenorTools.Model.Shared.Setup;
using NLog;
using Ralvenor.ComTlsClient;


namespace CService.ViewModels.Tabs
{
    public class ProgramsViewModel : TabViewModelBase
    {
		/// <summary>
		/// Source list of ProgramItem entries. It is built in the constructor from the settings and
		/// refilled by each LoadProgramsAsync call.
		/// </summary>
		private ProgramList _programList;
		private UIInteractionClass _uIinteraction;
		/// <summary>
		/// Null until the first load builds the rows. While it is null, FilteredProgramItems
		/// returns an empty collection and SetIsRegisteredForItems does nothing.
		/// </summary>
		private ObservableCollection<ProgramItemViewModel>? _programItems;
		private IWindowManagerCService _windowManagerCService;
		/// <summary>
		/// Given to every starter. While a worker runs, its application handle is the execution
		/// window, and it is set back to IntPtr.Zero afterwards.
		/// </summary>
		private IWindowManager _windowManagerDaoTools;
		private ILogJournalContainerDb _logJournalContainer;
		private Settings _settings;
		private readonly IComTlsClient _comTlsClient;
		private readonly IMessageBox _messageBoxService;
		/// <summary>
		/// Called each time a message box is shown, so the box is owned by whatever the main window
		/// handle is at that moment.
		/// </summary>
		private readonly Func<IntPtr> _getMainWinHandle;
		private readonly MainViewModel _mainViewModel;
		private Func<Action<Action>> _getRunDispAction;
		private string? _searchText;
		/// <summary>
		/// Backing field for RefreshProgramsInRunning, which is the shared busy guard for loading
		/// and refreshing.
		/// </summary>
		private bool _refreshProgramsInRunning;

		private readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

		#region Конструктор

		public ProgramsViewModel(UIInteractionClass uIinteraction,
				IMessageBox messageBoxService,
				IWindowManagerCService windowManagerCService,
				IWindowManager windowManagerDaoTools,
				Settings settings,
				ILogJournalContainerDb logJournalContainer,
                IComTlsClient comTlsClient,
                Func<IntPtr> getMainWinHandle, 
				MainViewModel mainViewModel,
				Func<Action<Action>> getRunDispAction
			)
        {
			_uIinteraction = uIinteraction;
			_messageBoxService = messageBoxService;
            _windowManagerCService = windowManagerCService;
            _windowManagerDaoTools = windowManagerDaoTools;
            _settings = settings;
			// The list must exist before LoadPrograms at the end of the constructor, because
			// LoadProgramsAsync loads into it.
			_programList = new ProgramList(this._settings, false);
			_logJournalContainer = logJournalContainer;
			_comTlsClient = comTlsClient;
			_getMainWinHandle = getMainWinHandle;
			_mainViewModel = mainViewModel;
			_getRunDispAction = getRunDispAction;
			// Stays subscribed for the life of the view model; each registration check re-raises
			// IsRegistered and the tooltip and updates every row.
			_comTlsClient.OnRegistCheck += _comTlsClient_OnRegistCheck;

			// Starts the first load with the splash shown and does not wait for it. When
			// FillInfoWhenStart is false, localOnly is true, so the follow-up refresh skips remote
			// version discovery.
			LoadPrograms(true, !this._settings.FillInfoWhenStart);
		}

		#endregion

        #region Регистрация
        public bool IsRegistered
        {
	        // Only mode 1 counts as registered; any other value the client reports gives false.
	        get => _comTlsClient.GetMode() == 1;
		}

		private void _comTlsClient_OnRegistCheck()
        {
	        logger.Info($"_comTlsClient_OnRegistCheck. IsRegistered={IsRegistered}");
			this.OnPropertyChanged(nameof(IsRegistered));
			this.OnPropertyChanged(nameof(this.RefreshAllTooltip));
            SetIsRegisteredForItems();

		}

        private void SetIsRegisteredForItems()
        {
	        // IsRegistered is read once, so every row gets the same value even if the client's
	        // mode changes during the loop.
	        bool isRegisteredN = this.IsRegistered;
	        if (this.ProgramItems != null)
            {
	            foreach (ProgramItemViewModel programItemViewModel in this.ProgramItems)
                {
		            programItemViewModel.RegistUpdated(isRegisteredN);
	            }
            }
        }

		#endregion

		#region Загрузка данных по программам

		public void LoadPrograms(bool useSplash = false, bool localOnly = false)
		{
			// The task is not awaited, so the caller returns before loading ends and exceptions
			// raised after the first await are not observed here.
			this.LoadProgramsAsync(useSplash, localOnly);
		}

		public async Task LoadProgramsAsync(bool useSplash = false, bool localOnly = false)
		{
			if (useSplash)
			{
				_windowManagerCService.SplashStatus(this.ViewModelLocalizer.GetValue("SplashStatusProgLoading"));
			}
			
			// Returns without loading while a load or refresh is in progress. The splash status
			// above has already been set by then.
			if (this.RefreshProgramsInRunning)
			{
				return;
			}
			
			var progressInteraction = new ProgressInteractionAuto
			{
				ProgressMaximum = 100,
			};

			// Maps the loader's 0–100 progress onto the 20–100 part of the splash bar. For
			// example, p = 50 gives 20 + 50*80/100 = 60, using integer division.
			progressInteraction.OnApplyReportProgress += (p) =>
			{
				this._windowManagerCService.SplashProgress(20 + p * 80 / 100);
			};
			
			this.RefreshProgramsInRunning = true;
			try
			{
				// Remembers each current row's InstalledPath by program id, so a reload keeps
				// paths that an earlier refresh wrote into the rows. The dictionary is empty
				// before the first load. ToDictionary throws if two rows share an id.
				Dictionary<string, string> existingItemsInstalledPathDic = this.ProgramItems?.ToDictionary(m => m.ProgramItem.Id, m => m.InstalledPath)
				                                                           ?? new();
			
				await this._programList.Load(this._uIinteraction, null, true, progressInteraction);

				// Replaces all rows; the setter raises FilteredProgramItems. A remembered path
				// takes priority over the path the list just loaded.
				this.ProgramItems = new ObservableCollection<ProgramItemViewModel>(this._programList.Select(m => new ProgramItemViewModel(m, this._uIinteraction)
				{
					InstalledPath = existingItemsInstalledPathDic.TryGetValue(m.Id, out var s) ? s : m.InstalledPath,
				}));

			
				// New rows start without the registration flag, so it is applied here before the
				// rows are refreshed.
				this.SetIsRegisteredForItems();
			}
			finally
			{
				if (useSplash)
				{
					_windowManagerCService.SplashHide();
				}
			
				// The guard must be cleared before the refresh below, because
				// RefreshProgramItemsAsync returns at once while it is set.
				this.RefreshProgramsInRunning = false;
			}
			// Fills the new rows with installed and available version data, honouring localOnly.
			await this.RefreshProgramItemsAsync(this.ProgramItems, localOnly);
			
			// Raised again because the refresh changes IsInstalledOrOnline, which the filter reads
			// when NotInstalledHidden is on.
			OnPropertyChanged(nameof(this.FilteredProgramItems));
		}
		
		public ProgramList Programs => this._programList;

        public ObservableCollection<ProgramItemViewModel>? ProgramItems
        {
	        get => this._programItems;
	        set
	        {
		        this.SetAndRaise(ref this._programItems, value);
		        // Any change to the row set also changes the filtered view.
		        this.OnPropertyChanged(nameof(this.FilteredProgramItems));
	        }
        }

		/// <summary>
		/// Recomputed on every read. With a blank search and nothing hidden it returns ProgramItems
		/// itself, so later changes to that collection show in the view. Otherwise it returns a new
		/// snapshot, which only updates when this property is raised again.
		/// </summary>
		public ObservableCollection<ProgramItemViewModel> FilteredProgramItems
		{
			get
			{
				if (this.ProgramItems == null)
				{
					return new ObservableCollection<ProgramItemViewModel>();
				}
				
				if (string.IsNullOrWhiteSpace(this.SearchText) && !this._settings.NotInstalledHidden)
				{
					return this.ProgramItems;
				}

				// A row passes when the search text is blank or is found in Name ignoring case (a
				// null name counts as empty). When NotInstalledHidden is on, the row must also be
				// installed or online. For example, the search "cal" matches a row named "Calc".
				return new ObservableCollection<ProgramItemViewModel>(this.ProgramItems.Where(m =>
					(string.IsNullOrWhiteSpace(this.SearchText)
					 || (m.Name ?? string.Empty).Contains(this.SearchText, StringComparison.OrdinalIgnoreCase))
					&& (!this._settings.NotInstalledHidden || m.IsInstalledOrOnline)));
			}
		}
		
        public string? SearchText
        {
	        get
	        {
		        return this._searchText;
	        }
	        set
	        {
		        // Also raises the filtered list and IsSearchEmpty, so the view updates both.
		        SetAndRaise(ref this._searchText, value);
		        OnPropertyChanged(nameof(this.FilteredProgramItems));
		        OnPropertyChanged(nameof(this.IsSearchEmpty));
	        }
        }

        /// <summary>
        /// Whitespace-only text counts as empty, the same test the filter uses.
        /// </summary>
        public bool IsSearchEmpty => string.IsNullOrWhiteSpace(this.SearchText);
        #endregion

		/// <summary>
		/// Filled by ResultsSelectionChanged and read by every selection property and task method.
		/// Several task methods enumerate it again after the execution window closes, so the rows
		/// refreshed are the ones selected at that point.
		/// </summary>
		private List<ProgramItemViewModel> _selectedItems = new List<ProgramItemViewModel>();
		
        public bool IsMultiSelection => this._selectedItems.Count > 1;

        public bool IsSingleSelectionAndNotPRILEDORRail => !IsMultiSelection && this.NotPRILEDORRail;

        /// <summary>
        /// False when nothing is selected, because FirstOrDefault gives null and null == true is
        /// false.
        /// </summary>
        public bool IsSingleSelectionAndInstalled => !IsMultiSelection && this._selectedItems.FirstOrDefault()?.IsInstalled == true;

        /// <summary>
        /// All is true for an empty sequence, so with nothing selected this is false. It is true as
        /// soon as any selected row has IsRail false.
        /// </summary>
        public bool NotPRILEDORRail => !this._selectedItems.All(m => m.IsRail);

        public ProgramItemViewModel? SelectedItem
        {
            get
            {
                // Defined only for exactly one selected row; zero or several selected rows give
                // null.
                if (this._selectedItems == null || this._selectedItems.Count != 1)
                {
                    return null;
                }

                return this._selectedItems[0];
            }

            // Writes from a binding are accepted and ignored; the value always comes from
            // _selectedItems.
            set
            {
                
            }
        }

        /// <summary>
        /// Each read of a command property builds a new RelayCommand; the same pattern applies to
        /// every command below.
        /// </summary>
        public RelayCommand ResultsSelectionChangedCommand => new(m => this.ResultsSelectionChanged(m));

        public void ResultsSelectionChanged(object? selectedItems)
        {
            _selectedItems.Clear();
            // A null argument clears the selection but returns before the dependent properties are
            // raised.
            if (selectedItems == null)
            {
                return;
			}

			// Expects the view's selected-items list; entries that are null or not
			// ProgramItemViewModel are skipped.
			foreach (var item in selectedItems as IEnumerable)
			{
				if (item == null) continue;
				if (item is ProgramItemViewModel)
				{
					_selectedItems.Add(item as ProgramItemViewModel);
				}
			}
			
			this.OnPropertyChanged(nameof(this.IsMultiSelection));
			this.OnPropertyChanged(nameof(this.IsSingleSelectionAndInstalled));
			this.OnPropertyChanged(nameof(this.IsSingleSelectionAndNotPRILEDORRail));
			this.OnPropertyChanged(nameof(this.NotPRILEDORRail));
			this.OnPropertyChanged(nameof(this.SelectedItem));
		}

		#region Обычные команды

		private void CleanDownloads(IEnumerable<ProgramItem> programs)
		{
			// Runs only when the renew mode is not local. The programs go into an array first, so
			// a deferred query from the caller is evaluated now. The cleaner then runs on a pool
			// thread with the save paths and the StoreRenewVersionsNum and StoreDistrVersionsNum
			// settings, and its result or failure is never awaited.
			if (!this._settings.AutoRenew.IsRenewModeLocal)
			{
				var programsArray = programs.ToArray();
				Task.Run(() =>
				{
					new DirectoryCleaner(this._settings.DistrSettings.SaveFilesPath,
							this._settings.AutoRenew.SaveRenewFilesPath,
							this._settings.StoreRenewVersionsNum,
							this._settings.StoreDistrVersionsNum)
						.CleanForPrograms(programsArray);
				});
			}
		}
		
		/// <summary>
		/// Renew worker for one program, always with Backup. When doDownload is false,
		/// UseOnlyLocalFiles is added; RenewAsync passes false because the previous step downloaded
		/// the files. The call blocks the calling thread until the renew ends.
		/// </summary>
		private void RunRenew(UIInteractionClass actionUIInteraction, ProgramItem programItem,
				IntPtr execWinHandle, bool doDownload)
		{
			RenewOptionsEnum renewOptions = 
					RenewOptionsEnum.Backup;

			if (!doDownload)
			{
				renewOptions |= RenewOptionsEnum.UseOnlyLocalFiles;
			}

			try
			{
				// Dialogs from the starter belong to the execution window. The finally resets the
				// handle to IntPtr.Zero even if the starter throws.
				this._windowManagerDaoTools.SetApplicationHandler(execWinHandle);

				using var renewStarter = new AutoRenewStarter(programItem.InstalledPath,
					programItem.LatestAvailableVersion,
					actionUIInteraction,
					this._windowManagerDaoTools,
					renewOptions,
					_settings.AutoRenew,
					null,
					null,
					OSRouteModeExtension.Current,
					-1,
					_settings.BackupFilesBeforeRenew,
					RalvenorSetupSelector.GetDirectory(),
					_settings.ClosePrograms);

				// Blocks until the starter's task finishes. GetResult rethrows the task's
				// exception directly, without wrapping it in an AggregateException.
				renewStarter.Start().ConfigureAwait(false).GetAwaiter().GetResult();
			}
			finally
			{
				this._windowManagerDaoTools.SetApplicationHandler(IntPtr.Zero);
			}
		}

		/// <summary>
		/// Download step of the download-and-renew task, aimed at the installed copy's
		/// LatestAvailableVersion. It passes false where RunRenew passes BackupFilesBeforeRenew.
		/// </summary>
		private void RunRenewDownload(UIInteractionClass actionUIInteraction, ProgramItem programItem,
				IntPtr execWinHandle)
		{
			try
			{
				this._windowManagerDaoTools.SetApplicationHandler(execWinHandle);

				using var renewStarter = new AutoRenewStarter(programItem.InstalledPath,
					programItem.LatestAvailableVersion,
					actionUIInteraction,
					this._windowManagerDaoTools,
					RenewOptionsEnum.DownloadOnly
					| RenewOptionsEnum.Backup,
					_settings.AutoRenew,
					null,
					null,
					OSRouteModeExtension.Current,
					-1,
					false,
					RalvenorSetupSelector.GetDirectory(),
					_settings.ClosePrograms);

				renewStarter.Start().ConfigureAwait(false).GetAwaiter().GetResult();
			}
			finally
			{
				this._windowManagerDaoTools.SetApplicationHandler(IntPtr.Zero);
			}
		}

		/// <summary>
		/// Download worker used by DownloadRenewAsync. Instead of an installed path and target
		/// version, it gives the starter a SetupIni built from an empty path plus the item's id,
		/// renew mask and both names, together with StoreRenewVersionsNum.
		/// </summary>
		private void RunRenewDownloadOnly(UIInteractionClass actionUIInteraction, ProgramItem programItem,
			IntPtr execWinHandle)
		{
			try
			{
				this._windowManagerDaoTools.SetApplicationHandler(execWinHandle);

				var setupIni = new SetupIni(string.Empty);
				setupIni.ProgramId = programItem.Id;
				setupIni.Tmpl = programItem.RenewMask;
				setupIni.ProgramName = programItem.NameRu;
				setupIni.ProgramNameEng = programItem.NameEn;
				
				using var renewStarter = new AutoRenewStarter(setupIni,
					_settings.StoreRenewVersionsNum,
					actionUIInteraction,
					this._windowManagerDaoTools,
					RenewOptionsEnum.DownloadOnly
					| RenewOptionsEnum.Backup,
					_settings.AutoRenew,
					null,
					null,
					OSRouteModeExtension.Current,
					-1,
					false,
					RalvenorSetupSelector.GetDirectory(),
					_settings.ClosePrograms);

				renewStarter.Start().ConfigureAwait(false).GetAwaiter().GetResult();
			}
			finally
			{
				this._windowManagerDaoTools.SetApplicationHandler(IntPtr.Zero);
			}
		}

		private void RunDistrDownload(UIInteractionClass actionUIInteraction, ProgramItem programItem,
			IntPtr execWinHandle, bool checkIfExist)
		{
			try
			{
				this._windowManagerDaoTools.SetApplicationHandler(execWinHandle);

				// The starter runs in DownloadOnly mode into the distribution save path.
				using var installStarter = new InstallStarter(programItem.Id,
					programItem.InstalledPath,
					actionUIInteraction,
					this._windowManagerDaoTools,
					InstallOptionsEnum.DownloadOnly,
					_settings.AutoRenew,
					_settings.DistrSettings.SaveFilesPath,
					OSRouteModeExtension.Current);

				// InstallAsync passes true, so a distribution that IsDistrCorrect(true) accepts is
				// not downloaded again. DownloadDistrAsync passes false, so Start always runs.
				if (checkIfExist)
				{
					if (installStarter.IsDistrCorrect(true))
					{
						return;
					}
				}
				
				installStarter.Start().ConfigureAwait(false).GetAwaiter().GetResult();
			}
			finally
			{
				this._windowManagerDaoTools.SetApplicationHandler(IntPtr.Zero);
			}
		}

		private void RunBuildDistr(UIInteractionClass actionUIInteraction, ProgramItem programItem,
				IntPtr execWinHandle, DistrSettings distrSettings)
		{
			try
			{
				this._windowManagerDaoTools.SetApplicationHandler(execWinHandle);
				
				// The renew ini list is read only if it exists; otherwise it is passed unread to
				// the subdirectory lookup.
				var renewIni = ProgramSearcher.FindRenewIniList();
				if (renewIni.Exists())
				{
					renewIni.Read();
				}
				
				// The output folder is SaveFilesPath from the dialog-edited settings, then the
				// program's subdirectory, then its installed version. For example, "D:\Distr",
				// "Prog" and "2.1" give "D:\Distr\Prog\2.1".
				using var buildDistribStarter = new BuildDistribStarter(programItem.InstalledPath,
						System.IO.Path.Combine(distrSettings.SaveFilesPath,
								CommonInfo.GetProgramSubDirectory(programItem.Id, renewIni),
								programItem.InstalledVersion),
						distrSettings.DoFullDistr,
						distrSettings.DoFullZip,
						distrSettings.DoSfx,
						_settings.SfxPath,
						actionUIInteraction,
						_windowManagerDaoTools);

				buildDistribStarter.Start().ConfigureAwait(false).GetAwaiter().GetResult();
			}
			finally
			{
				this._windowManagerDaoTools.SetApplicationHandler(IntPtr.Zero);
			}
		}

		/// <summary>
		/// Install worker using InstallOptionsEnum.Force. InstallAsync runs it alone or after
		/// RunDistrDownload.
		/// </summary>
		private void RunInstall(UIInteractionClass actionUIInteraction, ProgramItem programItem,
				IntPtr execWinHandle)
		{
			try
			{
				this._windowManagerDaoTools.SetApplicationHandler(execWinHandle);

				using var installStarter = new InstallStarter(programItem.Id,
						programItem.InstalledPath,
						actionUIInteraction,
						this._windowManagerDaoTools,
						InstallOptionsEnum.Force,
						_settings.AutoRenew,
						_settings.DistrSettings.SaveFilesPath,
						OSRouteModeExtension.Current);

				installStarter.Start().ConfigureAwait(false).GetAwaiter().GetResult();
			}
			finally
			{
				this._windowManagerDaoTools.SetApplicationHandler(IntPtr.Zero);
			}
		}

		#endregion

		#region AsyncVoidCommand

        /// <summary>
        /// This async void wrapper lets a command start the task. Exceptions from RenewAsync go to
        /// the synchronization context instead of to a caller. The other void wrappers follow the
        /// same pattern.
        /// </summary>
        public async void Renew(List<ProgramItemViewModel> programs)
        {
            await RenewAsync(programs);
        }

		/// <summary>
		/// Removes excluded rows and stops if none remain or the user declines a conflict.
		/// Otherwise each program is downloaded, then renewed from local files. CompleteAction
		/// refreshes the rows while the window is open; after it closes, the rows are reloaded and
		/// old files are cleaned.
		/// </summary>
		public async Task RenewAsync(List<ProgramItemViewModel> programs)
		{
			// Reassigns the parameter only; the caller's list is left unchanged.
			programs = programs.Where(m => m.IsExcluded==false).ToList();
			   
			if (programs.Any())
			{
				if (!await CheckConflicts(programs.Select(m => m.ProgramItem.Id), TaskTypeEnum.TaskTypeRenew))
				{
					return;
				}
				
				await this._windowManagerCService.RunExecutionWindowAsync(this._uIinteraction,
					new ExecutionTask()
					{
						Name = this.ViewModelLocalizer.GetValue("ExecTaskDownloadAndRenew"),
						FirstAction = new ExecutionAction()
						{
							Name = this.ViewModelLocalizer.GetValue("ActionDownload"),
							RunAction = RunRenewDownload,
						},
						SecondAction = new ExecutionAction()
						{
							Name = this.ViewModelLocalizer.GetValue("ActionRenew"),
							RunAction = (u, p, h) => this.RunRenew(u, p, h, false),
						},
						CompleteAction = () =>
						{
							programs.ForEach(m => m.RefreshAll());
						}
					},
					programs.Select(m => m.ProgramItem).ToArray(),
					this._logJournalContainer);
					   
				await RefreshProgramItemsAsync(programs);

				CleanDownloads(programs.Select(m => m.ProgramItem));
			}
		}

        public async void DownloadRenew()
        {
            await DownloadRenewAsync();
        }

        public async Task DownloadRenewAsync()
		{
			// Keeps only registered rows from the current selection. Unlike RenewAsync, it does
			// not remove excluded rows.
			var items = this._selectedItems.Where(m=>m.IsRegistered).ToList();
			if (items.Any())
			{
				if (!await this.CheckConflicts(items.Select(m => m.ProgramItem.Id), TaskTypeEnum.TaskTypeDownloadRenew))
				{
					return;
				}
				
				await this._windowManagerCService.RunExecutionWindowAsync(this._uIinteraction,
					new ExecutionTask()
					{
						Name = this.ViewModelLocalizer.GetValue("ExecTaskDownloadRenew"),
						FirstAction = new ExecutionAction()
						{
							Name = this.ViewModelLocalizer.GetValue("ActionDownload"),
							RunAction = RunRenewDownloadOnly,
						}
					},
					items.Select(m => m.ProgramItem).ToArray(),
					this._logJournalContainer);
				
				await RefreshProgramItemsAsync(items);
				
				CleanDownloads(items.Select(m => m.ProgramItem));
			}
		}

		/// <summary>
		/// Version-check worker. Unlike most workers it does not set the application handler, and
		/// it blocks until the check ends.
		/// </summary>
		private void RunCheck(UIInteractionClass actionUIInteraction, ProgramItem programItem,
			IntPtr execWinHandle)
		{
			using var checkStarter = new CheckStarter(programItem.InstalledPath,
					actionUIInteraction,
					this._windowManagerDaoTools);

			checkStarter.Start().ConfigureAwait(false).GetAwaiter().GetResult();

			// A check with no errors clears CheckErrors; one with only user cancellations leaves
			// them as they were. If any other error exists, every error, cancellations included,
			// is recorded and reported.
			if (checkStarter.CheckVerErrors.Where(m => m.GetType() != typeof(RalvenorSetup.CheckVersion.ErrorResults.CheckVerErrorUserCancelled)).Any())
			{
				programItem.CheckErrors = checkStarter.CheckVerErrors.Select(m=>m.GetMessage())
						.ToList();

				foreach (var error in checkStarter.CheckVerErrors)
				{
					actionUIInteraction.ResultMessagesHandler.HandleMessage(error.GetMessage(),
							ResultMessageType.Error);
				}
			}
			else if (!checkStarter.CheckVerErrors.Any())
			{
				programItem.CheckErrors = new List<string>();
			}
		}

        public async void Check()
        {
            await CheckAsync();
        }
        
        /// <summary>
        /// Checks every selected row. CheckConflicts treats renew runs as the conflict, and no
        /// download cleanup follows.
        /// </summary>
        public async Task CheckAsync()
		{
			if (this._selectedItems.Any())
			{
				if (!await this.CheckConflicts(this._selectedItems.Select(m => m.ProgramItem.Id), TaskTypeEnum.TaskTypeCheckVersion))
				{
					return;
				}
				
				await this._windowManagerCService.RunExecutionWindowAsync(this._uIinteraction,
					new ExecutionTask()
					{
						Name = this.ViewModelLocalizer.GetValue("ExecTaskCheck"),
						FirstAction = new ExecutionAction()
						{
							Name = this.ViewModelLocalizer.GetValue("ActionCheck"),
							RunAction = RunCheck,
						}
					},
					this._selectedItems.Select(m => m.ProgramItem).ToArray(),
					this._logJournalContainer);
				
				await RefreshProgramItemsAsync(this._selectedItems);
			}
		}
		
		/// <summary>
		/// Repairs the program, then runs a fresh version check with UIInteractionClass.Auto. If
		/// the check finds errors, both the error texts and every message the Auto handler
		/// collected are forwarded to the action's handler, and CheckErrors is replaced. With no
		/// errors, CheckErrors is emptied. Unlike RunCheck, user cancellations get no special
		/// handling.
		/// </summary>
		private void RunRepair(UIInteractionClass actionUIInteraction, ProgramItem programItem,
			IntPtr execWinHandle)
		{
			try
			{
				this._windowManagerDaoTools.SetApplicationHandler(execWinHandle);
				
				using (var repairStarter = new RepairStarter(programItem.InstalledPath,
						actionUIInteraction,
						this._windowManagerDaoTools))
				{
					repairStarter.Start().ConfigureAwait(false).GetAwaiter().GetResult();
				}
				
				//Проверка версии
				var checkUIInteraction = UIInteractionClass.Auto;
				using (var checkStarter = new CheckStarter(programItem.InstalledPath,
					checkUIInteraction,
					this._windowManagerDaoTools))
				{
					checkStarter.Start().ConfigureAwait(false).GetAwaiter().GetResult();

					if (checkStarter.CheckVerErrors.Any())
					{
						programItem.CheckErrors = checkStarter.CheckVerErrors.Select(m=>m.GetMessage()).ToList();

						foreach (var error in checkStarter.CheckVerErrors)
						{
							actionUIInteraction.ResultMessagesHandler.HandleMessage(error.GetMessage(),
									ResultMessageType.Error);
						}

						foreach (var resultMessage in checkUIInteraction.ResultMessagesHandler.Messages)
						{
							actionUIInteraction.ResultMessagesHandler.HandleMessage(resultMessage.Message,
									resultMessage.ResultMessageType);
						}
					}
					else
					{
						programItem.CheckErrors = new();
					}
				}
			}
			finally
			{
				this._windowManagerDaoTools.SetApplicationHandler(IntPtr.Zero);
			}
		}
		
        public async void Repair()
        {
            await RepairAsync();
        }

        /// <summary>
        /// Restores every selected row. CheckConflicts treats restore runs as the conflict.
        /// </summary>
        public async Task RepairAsync()
		{
			if (this._selectedItems.Any())
			{
				if (!await this.CheckConflicts(this._selectedItems.Select(m => m.ProgramItem.Id), TaskTypeEnum.TaskTypeRepair))
				{
					return;
				}
				
				await this._windowManagerCService.RunExecutionWindowAsync(this._uIinteraction,
					new ExecutionTask()
					{
						Name = this.ViewModelLocalizer.GetValue("ExecTaskRestore"),
						FirstAction = new ExecutionAction()
						{
							Name = this.ViewModelLocalizer.GetValue("ActionRestore"),
							RunAction = RunRepair,
						}
					},
					this._selectedItems.Select(m => m.ProgramItem).ToArray(),
					this._logJournalContainer);
				
				await RefreshProgramItemsAsync(this._selectedItems);
				
				CleanDownloads(this._selectedItems.Select(m => m.ProgramItem));
			}
		}

        public async void DownloadDistr()
        {
            await DownloadDistrAsync();
        }

        /// <summary>
        /// Downloads distributions for every selected row without checking whether a correct local
        /// copy already exists.
        /// </summary>
        public async Task DownloadDistrAsync()
        {
			if (this._selectedItems.Any())
			{
				if (!await CheckConflicts(this._selectedItems.Select(m => m.ProgramItem.Id), TaskTypeEnum.TaskTypeDownloadDistr))
				{
					return;
				}
				
				await this._windowManagerCService.RunExecutionWindowAsync(this._uIinteraction,
					new ExecutionTask()
					{
						Name = this.ViewModelLocalizer.GetValue("ExecTaskDownloadDistr"),
						FirstAction = new ExecutionAction()
						{
							Name = this.ViewModelLocalizer.GetValue("ActionDownload"),
							RunAction = (u, p, h) => this.RunDistrDownload(u, p, h, false)
						}
					},
					this._selectedItems.Select(m => m.ProgramItem).ToArray(),
					this._logJournalContainer);
				
				await RefreshProgramItemsAsync(this._selectedItems);
				
				CleanDownloads(this._selectedItems.Select(m => m.ProgramItem));
			}
		}

        public async void Install()
        {
            await InstallAsync();
        }

        public async Task InstallAsync()
        {
            // Excluded rows are removed here; registration is not checked.
            var items = this._selectedItems.Where(m=>m.IsExcluded==false).ToList();

			if (items.Any())
			{
				if (!await this.CheckConflicts(items.Select(m => m.ProgramItem.Id), TaskTypeEnum.TaskTypeInstall))
				{
					return;
				}
				
				// Tests each row's local distribution with a temporary DownloadOnly
				// InstallStarter. Any stops at the first row whose distribution is missing or
				// incorrect, so one such row is enough to offer a download.
				bool downloadFirst = items.Any(m =>
				{
					using var installStarter = new InstallStarter(m.ProgramItem.Id,
						m.InstalledPath,
						UIInteractionClass.Auto,
						this._windowManagerDaoTools,
						InstallOptionsEnum.DownloadOnly,
						_settings.AutoRenew,
						_settings.DistrSettings.SaveFilesPath,
						OSRouteModeExtension.Current);

					return !installStarter.IsDistrCorrect(true);
				});

				if (downloadFirst)
				{
					// If the user answers No, downloadFirst becomes false and only the install
					// step runs, using whatever is present locally.
					downloadFirst = await this._messageBoxService.ShowAsync(
						       this.ViewModelLocalizer.GetValue("WarningDistrNotFoundLocally"),
						       this.ViewModelLocalizer.GetValue("Global", "Confirm"),
						       MessageBoxIcon.Question,
						       this._getMainWinHandle(),
						       MessageBoxButton.Yes, MessageBoxButton.No)
					       == MessageBoxButton.Yes;
				}
				
				var downloadAction = new ExecutionAction()
				{
					Name = this.ViewModelLocalizer.GetValue("ActionDownload"),
					RunAction = (u, p, h) => this.RunDistrDownload(u, p, h, true)
				};
				var installAction = new ExecutionAction()
				{
					Name = this.ViewModelLocalizer.GetValue("ActionInstall"),
					RunAction = RunInstall
				};

				// With downloadFirst, the task downloads first (skipping rows whose distribution
				// checks as correct) and then installs; otherwise it only installs.
				var executionTask = new ExecutionTask()
				{
					Name = this.ViewModelLocalizer.GetValue("ExecTaskDownloadAndInstall"),
					FirstAction = downloadFirst ? downloadAction : installAction,
					SecondAction = downloadFirst ? installAction : null,
					CompleteAction = () =>
					{
						items.ForEach(m=>m.RefreshAll());
					}
				};

				await this._windowManagerCService.RunExecutionWindowAsync(this._uIinteraction,
						executionTask,
						items.Select(m=>m.ProgramItem).ToArray(),
						this._logJournalContainer);
				
				await RefreshProgramItemsAsync(items);
				
				CleanDownloads(items.Select(m => m.ProgramItem));
			}
		}

        public async void BuildDistr()
        {
            await BuildDistrAsync();
        }

        public async Task BuildDistrAsync()
        {
			if (this._selectedItems.Any())
			{
				if (!await this.CheckConflicts(this._selectedItems.Select(m => m.ProgramItem.Id), TaskTypeEnum.TaskTypeBuildDistr))
				{
					return;
				}
				
				// The dialog edits the object returned by Clone. That object, not
				// _settings.DistrSettings, is what each build step receives.
				var distrSettings = this._settings.DistrSettings.Clone();
				
				// Returns without building when the dialog reports false.
				if (!await this._windowManagerCService.DistrSettingsWindow(this._uIinteraction, distrSettings, false, false, this._mainViewModel))
				{
					return;
				}

				await this._windowManagerCService.RunExecutionWindowAsync(this._uIinteraction,
					new ExecutionTask()
					{
						Name = this.ViewModelLocalizer.GetValue("ExecTaskBuildDistr"),
						FirstAction = new ExecutionAction()
						{
							Name = this.ViewModelLocalizer.GetValue("ActionBuild"),
							RunAction = (ui, pi, h) => this.RunBuildDistr(ui, pi, h, distrSettings),
						}
					},
					this._selectedItems.Select(m => m.ProgramItem).ToArray(),
					this._logJournalContainer);
				
				await RefreshProgramItemsAsync(this._selectedItems);

				CleanDownloads(this._selectedItems.Select(m => m.ProgramItem));
			}
		}
        
        #endregion AsyncVoidCommand

        /// <summary>
        /// Guard shared by LoadProgramsAsync and RefreshProgramItemsAsync. Each checks it, sets it
        /// to true and clears it in finally. The flag is raised to the view on every assignment.
        /// </summary>
        public bool RefreshProgramsInRunning
        {
	        get => this._refreshProgramsInRunning;
	        set
	        {
		        this._refreshProgramsInRunning = value;
		        RaisePropertyChanged(nameof(this.RefreshProgramsInRunning));
	        }
        }

		public async void RefreshProgramItems(IEnumerable<ProgramItemViewModel>? programItems = null, bool localOnly = false)
		{
			await this.RefreshProgramItemsAsync(programItems, localOnly);
		}

		/// <summary>
		/// With null, all rows are used. Remote versions are discovered unless localOnly is set,
		/// and every row is marked as loading. Rows are then loaded one at a time: the names,
		/// versions, paths, descriptions, site and online flag are copied back. For installed
		/// programs, local renew batches are scanned. An exception stops the loop, is logged, and
		/// ends loading on every row.
		/// </summary>
		public async Task RefreshProgramItemsAsync(IEnumerable<ProgramItemViewModel>? programItems = null, bool localOnly = false)
		{
			if (this.RefreshProgramsInRunning)
			{
				return;
			}

			if (programItems == null)
			{
				programItems = this.ProgramItems;
			}

			this.RefreshProgramsInRunning = true;

			try
			{
				//Получить данные об установленных программах и доступных обновлениях
				VersionsIniDiscovery versionsIniDiscovery = new VersionsIniDiscovery(this._settings.AutoRenew);
				if (!localOnly)
				{
					// When localOnly is set, discovery is skipped and the loader gets the
					// VersionsIni without discovery.
					versionsIniDiscovery.Discover();
				}
				using var programInfoLoader = new ProgramInfoLoader(_settings.AutoRenew, _uIinteraction, versionsIniDiscovery.VersionsIni);
				foreach (var item in programItems)
				{
					item.StartLoading();
				}
				
				// Read once here and used by every row's renew-batch scan below.
				var renewIni = ProgramSearcher.FindRenewIniList();
				if (renewIni.Exists())
				{
					renewIni.Read();
				}
				
				foreach (var vmItem in programItems)
				{
					var loadProgress = new ProgressInteractionAuto(100);
					ProgramInfoFull[]? items = null;

					// A local function, so the same delegate instance can be removed in finally.
					void ReportProgressHandler(int p) => vmItem.LoadingProgress(p);
					loadProgress.OnApplyReportProgress += ReportProgressHandler;

					try
					{
						// The continuation stores the result and ends the row's loading before the
						// checks below run. If the load faulted, r.Result throws inside the
						// continuation, the awaited task faults, and the exception reaches the
						// outer catch.
						await programInfoLoader.LoadAsync<ProgramInfoFull>(new[] {vmItem.ProgramItem.Id}, localOnly,
								loadProgress)
							.ContinueWith(r => { items = r.Result; vmItem.EndLoading(); });
						// A null or empty result leaves the row's fields unchanged and skips
						// RefreshAll.
						if (items != null && items.Any())
						{
							ProgramInfoFull item = items.First();

							vmItem.NameRu = item.ProgramNameRu;
							vmItem.NameEn = item.ProgramNameEn;
							vmItem.RenewMask = item.ProgramMask;
							vmItem.InstalledVersion = item.InstalledVersion;
							vmItem.InstalledPath = item.InstalledPath;
							vmItem.MainFileName = item.MainFile;
							vmItem.DescRu = item.ProgramDescRu;
							vmItem.DescEn = item.ProgramDescEn;
							vmItem.ProgramItem.Site = item.Site;
							vmItem.ProgramItem.IsOnline = item.IsOnline;
							vmItem.LatestAvailableVersion = item.LatestAvailableVersion;
							vmItem.ProgramItem.ProgramLoadedFromLocalOnly = item.LocalOnly;
							
							if (item.IsProgramInstalled)
							{
								//Scan through renew catalogues to get renew batches
								logger.Info("Загрузка цепочек имеющихся обновлений для " + item.ProgramId + "...");
								// Scans only local files, without prompting, using the
								// already-read renew ini list and the discovered versions. The
								// scan gives the batches shown for the row.
								using (AutoRenewStarter starter = new AutoRenewStarter(item.InstalledPath,
									string.Empty,
									UIInteractionClass.Auto,
									this._windowManagerDaoTools,
									RenewOptionsEnum.DisablePrompt
									| RenewOptionsEnum.UseOnlyLocalFiles
									| RenewOptionsEnum.Backup,
									_settings.AutoRenew,
									renewIni,
									versionsIniDiscovery.VersionsIni))
								{
									await starter.Start();
									vmItem.RenewBatches = starter.RenewFilesBatchesList;
								}
								logger.Info("Загрузка цепочек для " + item.ProgramId + " завершена.");
							}

							vmItem.RefreshAll();
						}
					}
					finally
					{
						// The handler is detached even on failure, so the progress object
						// does not keep calling into this item.
						loadProgress.OnApplyReportProgress -= ReportProgressHandler;
					}
				}
			}
			catch (Exception e)
			{
				// After an error, loading is ended on every row, including rows that had already
				// finished.
				logger.Error(e);
				foreach (var item in programItems)
				{
					item.EndLoading();
				}
			}
			finally
			{
				this.RefreshProgramsInRunning = false;
			}
		}

        #region Синхронные команды
        private void RefreshRates()
        {
	        // Not awaited; the async void method starts the window and returns.
	        RefreshRatesAsync();
        }

        private async void RefreshRatesAsync()
        {
	        // A single ProgramItem is built whose NameRu and Id are both the localized task title,
	        // so the window runs RunRefreshRates exactly once.
	        await this._windowManagerCService.RunExecutionWindowAsync(this._uIinteraction,
		        new ExecutionTask()
		        {
			        Name = this.ViewModelLocalizer.GetValue("ExecTaskRates"),
			        FirstAction = new ExecutionAction()
			        {
				        Name = this.ViewModelLocalizer.GetValue("ActionDownload"),
				        RunAction = RunRefreshRates,
			        }
		        },
		        new[] { new ProgramItem()
		        {
			        NameRu = this.ViewModelLocalizer.GetValue("ExecTaskRates"),
			        Id = this.ViewModelLocalizer.GetValue("ExecTaskRates")
		        }},
		        _logJournalContainer);
        }

        /// <summary>
        /// Ignores the program item and window handle. Rates are loaded through RatesLoaderMain
        /// with the rates and renew settings.
        /// </summary>
        private void RunRefreshRates(UIInteractionClass actionUIInteraction, ProgramItem programItem, IntPtr execWinHandle)
        {
	        var ratesLoader = new RatesLoaderMain(this._settings.SettingsRates, this._settings.AutoRenew, actionUIInteraction);
	        ratesLoader.Load();
        }

        public async void RunSetup()
        {
	        await RunSetupAsync();
		}
        
        public async Task RunSetupAsync()
        {
	        // The whole body runs on a pool thread, so the file check and both prompts are raised
	        // off the calling thread.
	        await Task.Run(async () =>
	        {
		        var selectedItem = this.SelectedItem;
		        // Does nothing unless exactly one row is selected and that row has a non-blank
		        // installed path.
		        if (selectedItem == null || string.IsNullOrWhiteSpace(selectedItem.InstalledPath))
		        {
			        return;
		        }
		        
		        var fileName = System.IO.Path.Combine(selectedItem.InstalledPath, CommonInfo.SetupExeFileName);
		        var fileExists = System.IO.File.Exists(fileName);

		        // The conflict check runs only when the setup executable exists. If it exists and
		        // the user continues, it is launched with CmdHelper.RunCmd; otherwise the user is
		        // told the file was not found.
		        if (fileExists)
		        {
			        if (!await this.CheckConflicts(
				        new[] { selectedItem.ProgramItem.Id }, TaskTypeEnum.TaskTypeService)) return;
		        }

		        if (fileExists)
		        {
			        RalvenorSetup.Model.Shared.Helpers.CmdHelper.RunCmd(fileName);
		        }
		        else
		        {
			        await this._uIinteraction.UserQuestionsHandler.InformationAsync(string.Format(
				        this.ViewModelLocalizer.GetValue("Errors", "FileNotFound"), fileName),
				        this.ViewModelLocalizer.GetValue("Global", "Error"));
		        }
	        });
        }
        
        /// <summary>
        /// Renews only registered, installed rows of the selection; RenewAsync then also drops
        /// excluded ones.
        /// </summary>
        public RelayCommand RenewCommand => new(m =>
	        Renew(this._selectedItems.Where(e => e.IsRegisteredAndInstalled).ToList()));
        
        public RelayCommand DownloadRenewCommand => new(m => DownloadRenew());
        
        /// <summary>
        /// Reloads without the splash and with remote lookup, because localOnly is false.
        /// </summary>
        public RelayCommand RefreshProgramsCommand => new(m => LoadPrograms());

        public RelayCommand CheckCommand => new(m => Check());
        
        public RelayCommand RepairCommand => new(m => Repair());

        public RelayCommand BuildDistrCommand => new(m => BuildDistr());

        public RelayCommand DownloadDistrCommand => new(m => DownloadDistr());

        public RelayCommand InstallCommand => new(m => Install());

        public RelayCommand RefreshRatesCommand => new(m => RefreshRates());
        
        public RelayCommand RenewAllCommand => new(m => RenewAll());
        
        public RelayCommand ServiceCommand => new(m => RunSetup());

		public RelayCommand CleanSearchCommand => new(m => this.SearchText = string.Empty);

        /// <summary>
        /// Toggles the row only when exactly one is selected. ExcludedPrograms is then rewritten as
        /// the comma-joined ids of all excluded rows, and the settings are saved. For example,
        /// excluded ids A and C give "A,C".
        /// </summary>
        public RelayCommand ExcludeIncludeCommand => new(m =>
        {
            this.SelectedItem?.SwitchExcludeInclude();
            
            this._settings.ExcludedPrograms =
	            string.Join(',', this.ProgramItems?.Where(e => e.IsExcluded).Select(h => h.ProgramItem.Id));
            this._settings.Save();
        });
        
        private async void RenewAll()
		{
			await this.RenewAllAsync();
		}

        private async Task RenewAllAsync()
        {
	        // Refreshes all rows first so IsRenewRequired reflects current versions. If a refresh
	        // is already running, that call returns at once and the existing values are used.
	        await RefreshProgramItemsAsync(ProgramItems);

			var programs = this.ProgramItems?.Where(m => m.IsRegisteredAndInstalled && m.IsRenewRequired && !m.IsExcluded).ToList();
			
			// True when ProgramItems is null or no row is registered, installed, due for renewal
			// and not excluded. The user is warned and nothing runs.
			if (!programs?.Any() ?? true)
			{
				await this._messageBoxService.ShowAsync(
					this.ViewModelLocalizer.GetValue("NoProgramsToRenewWarn"),
					this.ViewModelLocalizer.GetValue("Global", "Warning"),
					MessageBoxIcon.Exclamation,
					this._getMainWinHandle(),
					MessageBoxButton.Ok);
				return;
			}
				
			await this.RenewAsync(programs);
        }
		
		public bool NotInstalledHidden
        {
	        get => this._settings.NotInstalledHidden;
	        // Writes into the settings without saving them. The properties are raised only when
	        // the value actually changes.
	        set
	        {
		        if (this._settings.NotInstalledHidden != value)
		        {
			        this._settings.NotInstalledHidden = value;
			        OnPropertyChanged(nameof(this.NotInstalledHidden));
			        OnPropertyChanged(nameof(this.ShowHideNotInstalledMenuHeader));
			        OnPropertyChanged(nameof(this.FilteredProgramItems));
		        }
	        }
        }

		/// <summary>
		/// The header names the opposite of the current state, so it describes what choosing the
		/// menu item will do.
		/// </summary>
		public string ShowHideNotInstalledMenuHeader =>
			this._settings.NotInstalledHidden
				? this.ViewModelLocalizer.GetValue("ShowNotInstalled")
				: this.ViewModelLocalizer.GetValue("HideNotInstalled");
		
		
		public RelayCommand ShowHideNotInstalledCommand => new(m => this.NotInstalledHidden = !this.NotInstalledHidden);

        public string ColumnName => this.ViewModelLocalizer.GetValue("ColumnName");

        public string ColumnCurVer => this.ViewModelLocalizer.GetValue("ColumnCurVer");
        
        public string ColumnActualVer => this.ViewModelLocalizer.GetValue("ColumnActualVer");
        
        public string ColumnCatalog => this.ViewModelLocalizer.GetValue("ColumnCatalog");

        public string ColumnComment => this.ViewModelLocalizer.GetValue("ColumnComment");

        /// <summary>
        /// Raised by the registration-check handler whenever the client's mode may have changed.
        /// </summary>
        public string RefreshAllTooltip =>
	        !this.IsRegistered
		        ? this.ViewModelLocalizer.GetValue("NotRegisteredTooltip")
		        : this.ViewModelLocalizer.GetValue("RefreshAllTooltip");
        #endregion
        
        /// <summary>
        /// Maps the requested task to the task type whose runs conflict with it; any other type
        /// passes without reading the database. With no conflicting runs it returns true. Otherwise
        /// it names only the first run's schedule item and asks the user. Yes marks every listed
        /// run and returns true; No returns false, and the caller aborts.
        /// </summary>
        private async Task<bool> CheckConflicts(IEnumerable<string> programIds, TaskTypeEnum curTask)
        {
	        TaskTypeEnum conflictTask;
	        switch (curTask)
	        {
		        case TaskTypeEnum.TaskTypeDownloadRenew:
			        conflictTask = TaskTypeEnum.TaskTypeRenew;
			        break;
		        case TaskTypeEnum.TaskTypeRenew:
			        conflictTask = TaskTypeEnum.TaskTypeRenew;
			        break;
		        case TaskTypeEnum.TaskTypeCheckVersion:
			        conflictTask = TaskTypeEnum.TaskTypeRenew;
			        break;
		        case TaskTypeEnum.TaskTypeRepair:
			        conflictTask = TaskTypeEnum.TaskTypeRestore;
			        break;
		        case TaskTypeEnum.TaskTypeService:
			        conflictTask = TaskTypeEnum.TaskTypeRenew;
			        break;
		        case TaskTypeEnum.TaskTypeBuildDistr:
			        conflictTask = TaskTypeEnum.TaskTypeDistr;
			        break;
		        case TaskTypeEnum.TaskTypeDownloadDistr:
			        conflictTask = TaskTypeEnum.TaskTypeDownload;
			        break;
		        case TaskTypeEnum.TaskTypeInstall:
			        conflictTask = TaskTypeEnum.TaskTypeSetup;
			        break;
		        default:
			        return true;
	        }
	        
	        var conflictTaskRuns = CommonReader.ReadConflictRuns(programIds, conflictTask);
	        if (!conflictTaskRuns.Any())
	        {
		        return true;
	        }

	        var messageResult = await this._messageBoxService.ShowAsync(
		        string.Format(this.ViewModelLocalizer.GetValue("ConflictWarning"), conflictTaskRuns.First().ScheduleItem.Name),
		        this.ViewModelLocalizer.GetValue("Global", "Warning"),
		        MessageBoxIcon.Exclamation,
		        this._getMainWinHandle(),
		        MessageBoxButton.Yes, MessageBoxButton.No
	        );
	        if (messageResult == MessageBoxButton.Yes)
	        {
		        // The run ids are joined into the statement text; for example, runs 4 and 9 give
		        // "where id in (4,9)".
		        CommonReader.RunSql("update run set UserSkippedCheckYN='Y' where id in (" +
		                                string.Join(",", conflictTaskRuns.Select(m => m.Id)) + ")");
		        return true;
	        }

	        return false;
        }

        /// <summary>
        /// Acts on the first selected row even when several are selected, calling RunProgram(true);
        /// with nothing selected it does nothing.
        /// </summary>
        public RelayCommand OpenProgramSiteCommand => new(m => this._selectedItems?.FirstOrDefault()?.RunProgram(true));
    }
}
