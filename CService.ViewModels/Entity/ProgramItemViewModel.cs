/*
 * Wraps a program item for the programs list, exposing its names, versions, paths and state flags
 * for binding, along with localized comments and tooltips. Most flags are computed on each read
 * from the ProgramItem and from IsInLoading, mixing installation, online state, check errors and a
 * comparison of versions through VersionMaskHelper.VersionToDouble. StartLoading and EndLoading
 * switch IsInLoading and then call RefreshAll, so the flags are re-read in the new state. Running
 * the program or opening its folder runs on a thread-pool task; online items open their site
 * instead of a local file. A subclass adds a selection flag that calls back to its owner on each
 * change.
 */
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.VersionsStuff;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.UIInteraction;

namespace CService.ViewModels.Entity
{
    public class ProgramItemViewModel : ViewModelExt
    {
        /// <summary>
        /// Base pack URI for the status icons; each IconStatus* property appends one file name.
        /// </summary>
        private readonly string IconStatusPath = @"pack://application:,,,/CService.UI.WPF;component/Images/StatusesPRILEDOR";

        private ProgramItem _programItem;
        private UIInteractionClass _uiInteraction;
        private bool _isRegistered;
        private bool _isInLoading;
        private int _loadingPercentage;
        /// <summary>
        /// Set from outside; it only affects RenewRequiredToolTip.
        /// </summary>
        private List<RenewFileVersionPair> _renewBatches;


        public ProgramItemViewModel(ProgramItem programItem, UIInteractionClass uiInteraction)
        {
            _programItem = programItem;
            _uiInteraction = uiInteraction;
        }

        public ProgramItem ProgramItem { get { return _programItem; } }

        public String Name
        {
            get => _programItem.Name;
        }

        public String NameRu
        {
            get => _programItem.NameRu;
            // Raises "Name" rather than "NameRu", so the displayed name is the binding that
            // re-reads.
            set
            {
                _programItem.NameRu = value;

                OnPropertyChanged("Name");
            }
        }

        public String NameEn
        {
            get => _programItem.NameEn;
            set
            {
                _programItem.NameEn = value;

                OnPropertyChanged("Name");
            }
        }

        public String Desc
        {
            get => _programItem.Desc;
        }

        public String DescRu
        {
            get => _programItem.DescRu;
            set
            {
                _programItem.DescRu = value;

                OnPropertyChanged("Desc");
            }
        }


        public String DescEn
        {
            get => _programItem.DescEn;
            set
            {
                _programItem.DescEn = value;

                OnPropertyChanged("Desc");
            }
        }

        public String InstalledVersion
        {
            get => _programItem.InstalledVersion;
            set
            {
                _programItem.InstalledVersion = value;

                OnPropertyChanged("InstalledVersion");
            }
        }

        public String LatestAvailableVersion
        {
            get
            {          
                // Because online items report this non-empty text, AvailableVersionNotFound is
                // never true for them.
                if (_programItem.IsOnline)
                    return "Online";
                return _programItem.LatestAvailableVersion;
            }
            set
            {
                // For online items the value is dropped, but the change is still raised.
                if (!_programItem.IsOnline)
                    _programItem.LatestAvailableVersion = value;
                OnPropertyChanged("LatestAvailableVersion");
            }
        }

        public String InstalledPath
        {
            get => _programItem.InstalledPath;
            set
            {
                _programItem.InstalledPath = value;

                OnPropertyChanged("InstalledPath");
            }
        }

        public String RenewMask
        {
            get => _programItem.RenewMask;
            set
            {
                _programItem.RenewMask = value;

                OnPropertyChanged("RenewMask");
            }
        }

        public String MainFileName
        {
            get => _programItem.MainFileName;
            set
            {
                _programItem.MainFileName = value;

                OnPropertyChanged("MainFileName");
            }
        }

        /// <summary>
        /// A new copy on each read, so changing the returned collection does not change the
        /// ProgramItem.
        /// </summary>
        public ObservableCollection<string> CheckErrors { get { return new ObservableCollection<string>(_programItem.CheckErrors); } }

        public Boolean IsInstalled
        {
            get => _programItem.IsInstalled;
        }


        public Boolean IsInstalledOrOnline
        {
            // Online items count even while loading; installed ones count only when not loading.
            get => (!this.IsInLoading && IsInstalled) || _programItem.IsOnline;
        }

        public Boolean HasCheckErrors
        {
            get => _programItem.HasCheckErrors;
        }

        public String IconSource
        {
            // "PRILEDOR" is appended straight after "Programs" with no separator, giving the
            // folder ".../ProgramsPRILEDOR/".
            get => @"pack://application:,,,/CService.UI.WPF;component/Images/Programs" + "PRILEDOR" + @"/" + (_programItem.RenewMask ?? string.Empty).ToLower() + ".png";
        }


        public String IconStatusError
        {
            get => IconStatusPath + @"/Error.png";
        }
        public String IconStatusWarning
        {
            get => IconStatusPath + @"/Warning.png";
        }
        public String IconStatusQuestion
        {
            get => IconStatusPath + @"/Question.png";
        }
        public String IconStatusSuccess
        {
            get => IconStatusPath + @"/Success.png";
        }
        public String IconStatusProgExcluded
        {
            get => IconStatusPath + @"/ProgExcluded.png";
        }
        public bool IsRenewRequired
        {
            // False while loading, for online or uninstalled items, or when no latest version is
            // known; otherwise the two version strings are compared by their VersionToDouble
            // values, not as text.
            get => IsInLoading == false && IsInstalled && !_programItem.IsOnline && !string.IsNullOrEmpty(LatestAvailableVersion) && VersionMaskHelper.VersionToDouble(LatestAvailableVersion) > VersionMaskHelper.VersionToDouble(InstalledVersion);
        }

        public bool IsRenewRequiredAndNoCheckErrors
        {
            // Same test as IsRenewRequired with the extra condition of no check errors;
            // RenewRequiredToolTip uses this one.
            get => IsInLoading == false && HasCheckErrors == false && IsInstalled && !_programItem.IsOnline && !string.IsNullOrEmpty(LatestAvailableVersion) && VersionMaskHelper.VersionToDouble(LatestAvailableVersion) > VersionMaskHelper.VersionToDouble(InstalledVersion);
        }



        public bool IsGood
        {
            // An installed offline item is good only when it has a known latest version, needs no
            // renewal and has no check errors.
            get => IsInLoading == false && IsInstalled && !_programItem.IsOnline && !IsRenewRequired && !HasCheckErrors && !string.IsNullOrEmpty(LatestAvailableVersion);
        }

        public bool AvailableVersionNotFound
        {
            // A PRILEDOR rail program is never reported as having no available version.
            get => IsInLoading == false && string.IsNullOrEmpty(LatestAvailableVersion) && !IsPRILEDORRail;
        }

        public bool ShowActualVersion
        {
            // Outside loading, this is true for online items. Otherwise there must be an available
            // version, and the item must be uninstalled or have a newer latest version.
            get => IsInLoading == false && (_programItem.IsOnline || 
                                        (!AvailableVersionNotFound && 
                                         (!IsInstalled || VersionMaskHelper.VersionToDouble(LatestAvailableVersion) > VersionMaskHelper.VersionToDouble(InstalledVersion))));
        }

        public int ActVerColumnWidth
        {
            get => GetActVerColWidth();
        }


        public bool IsExcluded => _programItem.IsExcluded;

        public string ExcludeIncludeCommandMenueItemText 
        { 
            get => 
                IsExcluded ? 
                    ViewModelLocalizer.GetValue("IncludeCommand") : 
                    ViewModelLocalizer.GetValue("ExcludeCommand")
                ; 
        }

        /// <summary>
        /// Cases are checked in order: 16 while loading, 0 for online items, then 4 or 8 for an
        /// uninstalled non-rail item with a known version, otherwise 16. For example, "1.2.3" (5
        /// characters) gives 4, and "1.2" gives 8.
        /// </summary>
        private int GetActVerColWidth()
        {
            if (this.IsInLoading == true)
                return 16;

            if (_programItem.IsOnline)
                return 0;

            if (!AvailableVersionNotFound && !this.IsInstalled && !IsPRILEDORRail)
                return (this.LatestAvailableVersion ?? string.Empty).Length >= 5 ? 4 : 8;

            return 16;
        }

        public string Comment
        {
            get
            {
                // Order sets priority: check errors hide a pending renewal, and a pending renewal
                // hides a missing version; with none of these the comment is empty.
                if (HasCheckErrors)
                    return ViewModelLocalizer.GetValue("CommentErrors");
                if (IsRenewRequired)
                    return ViewModelLocalizer.GetValue("CommentRenewFound");
                if (AvailableVersionNotFound)
                {
                    if (ProgramItem.ProgramLoadedFromLocalOnly)
                        return ViewModelLocalizer.GetValue("CommentProgramNotActualized");
                    else
                        return ViewModelLocalizer.GetValue("CommentVersionNotFound");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper used by RunProgramCommand; callers cannot await it.
        /// </summary>
        public async void RunProgram(bool openSiteOnly = false) => await RunProgramAsync(openSiteOnly);

        public async Task RunProgramAsync(bool openSiteOnly = false)
        {
            await Task.Run(async () =>
            {
                // The site is opened for online items or when openSiteOnly is set; an empty Site
                // does nothing, and any exception while opening it is swallowed.
                if (openSiteOnly || _programItem.IsOnline)
                {
                    if (string.IsNullOrWhiteSpace(_programItem.Site))
                        return;
                    try
                    {
                        CmdHelper.RunCmd(_programItem.Site, string.Empty, false, false, true);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Needs both the folder and the file name, otherwise it returns silently. A
                    // missing file shows an information dialog naming the full path, and this
                    // branch has no try/catch around RunCmd.
                    if (string.IsNullOrWhiteSpace(_programItem.InstalledPath) || string.IsNullOrWhiteSpace(_programItem.MainFileName))
                        return;
                    var path = Path.Combine(_programItem.InstalledPath, _programItem.MainFileName);
                    if (File.Exists(path))
                        CmdHelper.RunCmd(path, string.Empty);
                    else
                        await _uiInteraction.UserQuestionsHandler.InformationAsync(string.Format(ViewModelLocalizer.GetValue("Errors", "FileNotFound"), path), ViewModelLocalizer.GetValue("Global", "Error"), IntPtr.Zero);
                }
            });
        }

        public Boolean IsRail
        {
            get => _programItem.IsPRILEDORRail;
        }

        public Boolean IsPRILEDORRail
        {
            get => _programItem.IsPRILEDORRail;
        }

        public bool IsPRILEDORRailAndInstalled => IsPRILEDORRail && IsInstalled;

        public async void OpenProgramDirectory() => await OpenProgramDirectoryAsync();

        /// <summary>
        /// Returns silently when the path is empty or the folder does not exist, and otherwise
        /// opens the folder in Explorer.
        /// </summary>
        public async Task OpenProgramDirectoryAsync()
        {
            await Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(_programItem.InstalledPath)) return;
                if (!Directory.Exists(_programItem.InstalledPath)) return;
                CmdHelper.RunCmd("explorer.exe", _programItem.InstalledPath, false, false, false);
            });
        }

        public bool IsRegisteredAndInstalled => this.IsRegistered && this.IsInstalled;
        public bool IsRegisteredAndInstalledAndNotExcluded => this.IsRegistered && this.IsInstalled && !this.IsExcluded;


        public Boolean IsRegistered
        {
            get => _isRegistered;
            set
            {
                // No equality check; each set raises IsRegistered and every combined flag built on
                // it.
                _isRegistered = value;
                RaisePropertyChanged("IsRegistered");
                RaisePropertyChanged("IsRegisteredAndInstalled");
                RaisePropertyChanged("IsRegisteredAndInstalledAndNotExcluded");

                RaisePropertyChanged("IsRegisteredAndOffline");
                RaisePropertyChanged("IsRegisteredAndOfflineAndNotExcluded");
            }
        }


        /// <summary>
        /// Offline here comes straight from ProgramItem.IsOnline, not from the "Online" text of
        /// LatestAvailableVersion.
        /// </summary>
        public bool IsRegisteredAndOffline => IsRegistered && !ProgramItem.IsOnline;
        public bool IsRegisteredAndOfflineAndNotExcluded => IsRegistered && !ProgramItem.IsOnline && !IsExcluded;  


        internal void RegistUpdated(Boolean isRegistered)
        {
            IsRegistered = isRegistered;
        }

        internal void StartLoading()
        {
            // The flag is set before RefreshAll so that the refreshed properties already see the
            // loading state, which most flags test.
            this.IsInLoading = true;
            this.RefreshAll();
        }

        internal void LoadingProgress(int progress)
        {
            // Only stores the value; no range check is made on the percentage.
            this.LoadingPercentage = progress;
        }

        public Boolean IsInLoading
        {
            get => _isInLoading;
            set
            {
                _isInLoading = value;

                RaisePropertyChanged("IsInLoading");
            }
        }

        public int LoadingPercentage
        {
            get => _loadingPercentage;
            set
            {
                _loadingPercentage = value;

                RaisePropertyChanged("LoadingPercentage");
            }
        }

        internal void EndLoading()
        {
            // Cleared before RefreshAll, so the version and state flags become visible again in
            // the same refresh.
            this.IsInLoading = false;
            this.RefreshAll();
        }

        internal void SwitchExcludeInclude()
        {
            // Toggles the flag in the ProgramItem itself, so the change stays with the item and
            // not only with this view model.
            _programItem.IsExcluded = !_programItem.IsExcluded;

            OnPropertyChanged("IsExcluded");
            OnPropertyChanged("ExcludeIncludeCommandMenueItemText");

            OnPropertyChanged("IsRegisteredAndOfflineAndNotExcluded");
            OnPropertyChanged("IsRegisteredAndInstalledAndNotExcluded");
        }

        public RelayCommand RunProgramCommand
        {
            // A new command is built on each read, and it always starts a local run unless the
            // item is online.
            get => new RelayCommand(m =>
            {
                RunProgram(false);
            });
        }

        public RelayCommand OpenProgramDirectoryCommand
        {
            get => new RelayCommand(m =>
            {
                OpenProgramDirectory();
            });
        }

        public String ToolTipRunProgram
        {
            // The localized text takes the program name as its {0} argument.
            get => String.Format(ViewModelLocalizer.GetValue("ToolTipRunProgram"), Name);
        }


        public String ToolTipDownloadRenew
        {
            get => ViewModelLocalizer.GetValue("ToolTipDownloadRenew");
        }

        public List<RenewFileVersionPair> RenewBatches
        {
            get => _renewBatches;
            set
            {
                _renewBatches = value;
                // Only the tooltip depends on the batches, so no other change is raised.
                OnPropertyChanged("RenewRequiredToolTip");
            }
        }

        public String RenewRequiredToolTip
        {
            get
            {
                // Empty when no renewal is due or check errors exist. For example, with latest
                // "1.2" and batches 1.0→1.1 and 1.1→1.2, it adds a line listing both batches with
                // the localized From and To words, joined by ", ".
                if (!IsRenewRequiredAndNoCheckErrors)
                    return string.Empty;
                var ret = string.Format(ViewModelLocalizer.GetValue("ProgramsView", "RenewRequired"), LatestAvailableVersion);
                if (RenewBatches != null && RenewBatches.Count > 0)
                {
                    ret += Environment.NewLine + ViewModelLocalizer.GetValue("ProgramsView", "RenewFilesDownloaded") + " " + string.Join(", ", RenewBatches.Select(m => $"{ViewModelLocalizer.GetValue("Global", "From")} {m.VersionFrom.Version} {ViewModelLocalizer.GetValue("Global", "To")} {m.VersionTo.Version}."));
                }
                return ret;
            }
        }
    }
    
    /// <summary>
    /// Describes one step of an execution run, shown in its first (download) or second (renew)
    /// column. It carries the callbacks that run the step and report its status and progress.
    /// </summary>
    class ProgramItemViewModelAction
    {
        public Boolean IsDownload { get; set; }

        public String Name { get; set; }

        public Action<UIInteractionClass, ProgramItem, IntPtr> RunAction { get; set; }

        public Action<ExecutionProgramItemViewModel, ProgramItemExecutionStatus> SetActionStatus { get; set; }

        public Action<ExecutionProgramItemViewModel, Double> SetProgressAction { get; set; }
    }

    public class ProgramItemViewModelWithSelection : ProgramItemViewModel
    {
        /// <summary>
        /// The owner's callback, invoked after each set of IsSelected.
        /// </summary>
        private Action _refreshSelection;
        public ProgramItemViewModelWithSelection(ProgramItem programItem, UIInteractionClass uiInteraction, Action refreshSelection) 
            : base(programItem, uiInteraction) => _refreshSelection = refreshSelection; 

        private Boolean _isSelected;
        public Boolean IsSelected
        {
            get => _isSelected;
            set
            {
                // There is no equality check, so setting the same value still notifies and calls
                // the owner. The notification is raised before the callback, so the owner already
                // sees the new value.
                _isSelected = value;

                this.RaisePropertyChanged("IsSelected");
                _refreshSelection();
            }
        }
    }
}
