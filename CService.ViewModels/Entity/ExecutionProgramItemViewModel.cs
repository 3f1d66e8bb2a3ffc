/*
 * Tracks one program's progress through two phases of an execution run, download and renew (called
 * exec in error terms), each with its own status, progress percentage, icon and tooltip. Errors
 * arrive through HandleLogMessage or AddError and are stored with a flag saying which phase they
 * belong to, and every per-phase flag, tooltip and icon filters the list on that flag. The
 * tooltips, icons and percentage visibility are computed on each read, so the status setters and
 * AddError raise change notifications for them by name. Until a phase reaches Complete, its icon
 * stays neutral and its tooltip reports the phase as still in process.
 */
using CService.Model.Shared;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CService.Model.Shared.Enums;

namespace CService.ViewModels.Entity
{
    public class ExecutionProgramItemViewModel : ViewModelExt
    {
        /// <summary>
        /// Each entry pairs a message text with true for the download phase or false for the
        /// execution phase; repeated messages are kept as separate entries.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, bool>> _errors = new ObservableCollection<KeyValuePair<string, bool>>();
        private ProgramItem _programItem;
        public ExecutionProgramItemViewModel(ProgramItem programItem)
        {
            _programItem = programItem;
        }

        public ProgramItem ProgramItem { get { return _programItem; } }

        /// <summary>
        /// Builds a new collection on every read, so bindings see new errors only when "Errors" is
        /// raised, as AddError does along with both tooltips.
        /// </summary>
        public ObservableCollection<string> Errors { get => new ObservableCollection<string>(_errors.Select(m => m.Key)); }

        /// <summary>
        /// Icons are not raised here; HandleLogMessage raises them after calling this, so a direct
        /// caller that needs refreshed icons must raise DownloadStatusIcon and RenewStatusIcon
        /// itself.
        /// </summary>
        public void AddError(String error, bool isForDownload)
        {
            _errors.Add(new KeyValuePair<string, bool>(error, isForDownload));
            OnPropertyChanged("Errors");
            OnPropertyChanged("DownloadResultTooltip");
            OnPropertyChanged("ExecResultTooltip");
        } 

        /// <summary>
        /// True once any download-phase entry exists; nothing removes entries, so it stays true for
        /// the life of this object.
        /// </summary>
        public bool HasErrorsDownload => _errors.Any(m => m.Value == true);

        public bool HasErrorsExec => _errors.Any(m => m.Value == false);


        public string DownloadResultTooltip
        {
            // Chosen in order: the download errors joined one per line, else the in-process text
            // while DownloadStatus is not Complete, else the success text. For example, entries
            // "A" and "B" for download give "A", a newline, then "B", whatever the status.
            get =>
                    HasErrorsDownload ? String.Join(Environment.NewLine, _errors.Where(m => m.Value == true).Select(m => m.Key)) : DownloadStatus != ProgramItemExecutionStatus.Complete ? ViewModelLocalizer.GetValue("Global", "InProcessStatus") : ViewModelLocalizer.GetValue("ExecutionView", "ResultSuccess")
                ;
        }

        public string ExecResultTooltip
        {
            // Mirrors DownloadResultTooltip, using the execution-phase entries and RenewStatus.
            get =>
                    HasErrorsExec ? String.Join(Environment.NewLine, _errors.Where(m => m.Value == false).Select(m => m.Key)) : RenewStatus != ProgramItemExecutionStatus.Complete ? ViewModelLocalizer.GetValue("Global", "InProcessStatus") : ViewModelLocalizer.GetValue("ExecutionView", "ResultSuccess")
                ;
        }

        private ProgramItemExecutionStatus _downloadStatus;
        public ProgramItemExecutionStatus DownloadStatus 
        { 
            get => _downloadStatus;
            set
            {
                // The icon, the tooltip and the percentage visibility are derived from the status, so
                // they are raised here alongside it.
                SetAndRaise(ref _downloadStatus, value, "DownloadStatus");
                OnPropertyChanged("DownloadStatusIcon");
                OnPropertyChanged("DownloadResultTooltip");
                OnPropertyChanged("IsDownloadPercentageVisible");
            }
        }
        private ProgramItemExecutionStatus _renewStatus;
        public ProgramItemExecutionStatus RenewStatus
        {
            get => _renewStatus;
            set
            {
                SetAndRaise(ref _renewStatus, value, "RenewStatus");
                OnPropertyChanged("RenewStatusIcon");
                OnPropertyChanged("ExecResultTooltip");
                OnPropertyChanged("IsRenewPercentageVisible");
            }
        }

        /// <summary>
        /// Always shows the NameRu text of the item, whatever the UI language.
        /// </summary>
        public String Name
        {
            get => _programItem.NameRu;
        }

        public string DownloadStatusIcon { get => GetIconSource(DownloadStatus, HasErrorsDownload); }
        public string RenewStatusIcon { get => GetIconSource(RenewStatus, HasErrorsExec); }

        /// <summary>
        /// Errors only change the icon once the phase is Complete. For example, Complete with
        /// errors gives "../Images/StatusesPRILEDOR/Warning.png", while Run with errors still gives
        /// None.png.
        /// </summary>
        private string GetIconSource(ProgramItemExecutionStatus status, bool hasErrors)
        {
            string statusIcon;
            if (status == ProgramItemExecutionStatus.Complete) 
                if (hasErrors)
                    statusIcon = "Warning.png";
                else
                    statusIcon = "Success.png";
            else
                statusIcon = "None.png";

            return "../Images/StatusesPRILEDOR/" + statusIcon;
        }

        public string IconSource
        {
            // A null RenewMask gives "../Images/Programs/.png"; the mask is lower-cased, so "ABC"
            // maps to "abc.png".
            get => "../Images/Programs/" + (_programItem.RenewMask ?? string.Empty).ToLower() + ".png";
        }

        public bool IsInstalled => _programItem.IsInstalled;
        
        /// <summary>
        /// Only Error and Warning messages are kept, so warnings count as errors for the HasErrors
        /// flags, the tooltips and the Warning icon; other message types are ignored.
        /// </summary>
        internal void HandleLogMessage(ResultMessage message, bool isForDownload)
        {
            if (message.ResultMessageType == ResultMessageType.Error || message.ResultMessageType == ResultMessageType.Warning)
            {
                AddError(message.Message, isForDownload);

                OnPropertyChanged("DownloadStatusIcon");
                OnPropertyChanged("RenewStatusIcon");
            }
        }

        private double _renewPercentage;
        public double RenewPercentage
        {
            get => _renewPercentage;
            set
            {
                // No equality check, so every set raises the change even when the value is the
                // same.
                _renewPercentage = value;
                OnPropertyChanged("RenewPercentage");
            }
        } 

        private double _downloadPercentage;
        public double DownloadPercentage
        {
            get => _downloadPercentage;
            set
            {
                _downloadPercentage = value;
                OnPropertyChanged("DownloadPercentage");
            }
        }

        /// <summary>
        /// The progress value is shown only while its phase is in Run; the status setters raise
        /// these flags.
        /// </summary>
        public bool IsRenewPercentageVisible => RenewStatus == ProgramItemExecutionStatus.Run;
        public bool IsDownloadPercentageVisible => DownloadStatus == ProgramItemExecutionStatus.Run;
    }
}
