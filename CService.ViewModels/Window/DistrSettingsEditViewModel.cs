/*
 * Dialog for editing distribution settings. Edits go to a clone and are copied back to the
 * original only on OK. The constructor fixes IsIndividual to true when its selector is hidden and
 * DoDownload to false when the mode selector is hidden. OK copies the clone back and closes with
 * true when the settings are not individual; otherwise it first checks the save path and that at
 * least one build action is chosen. Cancel closes with false, leaving the original untouched.
 */
using CService.Model.Schedule;
using CService.Model.Shared.Schedule;
using Ralvenor.Model.Shared.Enums;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.MessageBox;

namespace CService.ViewModels.Window
{
    public class DistrSettingsEditViewModel : ViewModelExt<bool>
    {
        /// <summary>
        /// Every bound property reads and writes this copy.
        /// </summary>
        private readonly DistrSettings _distrSettingsModified;
        /// <summary>
        /// Written only by FillFrom when the dialog is accepted.
        /// </summary>
        private readonly DistrSettings _distrSettings;
        private IMessageBox _messageBoxService;
        private nint _windowHandle;

        public DistrSettingsEditViewModel(DistrSettings distrSettings, IMessageBox messageBoxService,
            bool showIsIndividualSelector, bool showModeSelector)
        {
            _distrSettings = distrSettings;
            _messageBoxService = messageBoxService;
            _distrSettingsModified = _distrSettings.Clone();
            ShowIsIndividualSelector = showIsIndividualSelector;
            ShowModeSelector = showModeSelector;
            // Forced values are written into the clone, so they reach the original on OK.
            if (!ShowIsIndividualSelector)
            {
                IsIndividual = true;
            }
            if (!ShowModeSelector)
            {
                DoDownload = false;
            }
        }

        /// <summary>
        /// The run title is shown when the individual selector is hidden.
        /// </summary>
        public string Title => ShowIsIndividualSelector ? ViewModelLocalizer.GetValue("Title") : ViewModelLocalizer.GetValue("TitleRun");
        public bool ShowIsIndividualSelector { get; }

        public bool ShowModeSelector { get; }

        public bool IsIndividual
        {
            get => _distrSettingsModified.IsIndividual;
            set { _distrSettingsModified.IsIndividual = value; RaisePropertyChanged(nameof(IsIndividual)); }
        }

        public bool DoDownload
        {
            get => _distrSettingsModified.DoDownload;
            set { _distrSettingsModified.DoDownload = value; RaisePropertyChanged(nameof(DoDownload)); }
        }

        public bool DoFullDistr
        {
            get => _distrSettingsModified.DoFullDistr;
            set { _distrSettingsModified.DoFullDistr = value; RaisePropertyChanged(nameof(DoFullDistr)); }
        }

        public bool DoFullZip
        {
            get => _distrSettingsModified.DoFullZip;
            set { _distrSettingsModified.DoFullZip = value; RaisePropertyChanged(nameof(DoFullZip)); }
        }

        public bool DoSfx
        {
            get => _distrSettingsModified.DoSfx;
            set { _distrSettingsModified.DoSfx = value; RaisePropertyChanged(nameof(DoSfx)); }
        }

        public string SaveFilesPath
        {
            get => _distrSettingsModified.SaveFilesPath;
            set
            {
                _distrSettingsModified.SaveFilesPath = value;
                RaisePropertyChanged(nameof(SaveFilesPath));
            }
        }

        public RelayCommand SelectDirectoryCommand => new RelayCommand(_ => SelectDirectory());
        /// <summary>
        /// Async void wrapper so the command can start the async browse.
        /// </summary>
        private async void SelectDirectory()
        {
            await SelectDirectoryAsync();
        }

        private async Task SelectDirectoryAsync()
        {
            // Key is true only when the user confirmed a folder; otherwise the path stays as it
            // was.
            var res = await _messageBoxService.BrowseFolderAsync(SaveFilesPath, "Выбор каталога", true);
            if (res.Key)
            {
                SaveFilesPath = res.Value;
            }
        }


        /// <summary>
        /// The dialog flag is true, so errors are shown and the dialog stays open; the returned
        /// messages are discarded.
        /// </summary>
        public RelayCommand OnClickOkCommand => new RelayCommand(_ => ValidateAndClose(true, out var _));


        public RelayCommand OnClickCancelCommand => new RelayCommand(_ =>
        {
            Close(false);
        });

        /// <summary>
        /// Returns true when no validation messages were collected. With showDialog false it never
        /// closes the dialog, so callers can test validity alone.
        /// </summary>
        private bool ValidateAndClose(bool showDialog, out List<string> messages)
        {
            messages = [];
            Action fillAndClose = () =>
                 {
                     _distrSettings.FillFrom(_distrSettingsModified);
                     Close(true);
                 };
            // Non-individual settings skip every check: they are copied, the dialog closes, and
            // the method returns true.
            if (!IsIndividual)
            {
                fillAndClose();
                return messages.Count < 1;
            }
            if (!IOHelperShared.IsValidPath(SaveFilesPath))
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationWrongDistrSaveFolder"));
            }
            // Example: all four flags false adds the no-action message even when the path is
            // valid.
            if (!DoDownload && !DoFullDistr && !DoFullZip && !DoSfx)
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationNoDistrBuildActionSelected"));
            }

            // Snapshot taken for the background lambda.
            var msgs = messages.ToArray();

            if (showDialog)
            {
                if (messages.Any())
                {
                    // Fire-and-forget warning whose parent is _windowHandle. It stays zero if
                    // SetWindowHandle was never called.
                    _ = Task.Run(() => _messageBoxService.ShowAsync(
                        ViewModelLocalizer.GetValue("ValidationIncorrectDataFound") + Environment.NewLine +
                        string.Join(Environment.NewLine, msgs),
                        ViewModelLocalizer.GetValue("Global", "Warning"), MessageBoxIcon.Warning, _windowHandle,
                        MessageBoxButton.Ok));
                }
                else
                    fillAndClose();
            }

            return messages.Count < 1;
        }
        /// <summary>
        /// Stores the parent handle used for the validation warning.
        /// </summary>
        public void SetWindowHandle(nint handle)
        {
            _windowHandle = handle;
        }
    }
}
