/*
 * Hosts an internet renew-settings view model as a dialog whose bool result is true on OK and
 * false on Cancel.
 */
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;

namespace CService.ViewModels.Window
{
    public class ProxySettingsViewModel : ViewModelExt<bool>
    {
        private RenewSettingsInternetViewModel _renewSettingsVm;

        public ProxySettingsViewModel(IMessageBox messageBoxService, IAutoRenewIni renewSettings, bool showSourceType, bool showSourceAddress)
        {
            // The title provider always returns an empty string, and the settings are always editable.
            _renewSettingsVm = new RenewSettingsInternetViewModel(messageBoxService, renewSettings, () => string.Empty, showSourceType, showSourceAddress, true);
        }

        /// <summary>
        /// Replacing the inner view model raises a change notice so bindings switch to the new
        /// instance.
        /// </summary>
        public RenewSettingsInternetViewModel RenewSettings
        {
            get => _renewSettingsVm;
            set
            {
                _renewSettingsVm = value;
                this.RaisePropertyChanged(nameof(RenewSettings));
            }
        }

        /// <summary>
        /// Each command closes the dialog with its result: false here, true for OK below.
        /// </summary>
        public RelayCommand OnClickCancelCommand => new RelayCommand(m => Close(false));

        public RelayCommand OnClickOkCommand => new RelayCommand(m => Close(true));
    }
}
