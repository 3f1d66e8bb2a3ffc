/*
 * Exposes application settings to a settings tab as bindable properties. Most properties read and
 * write straight through to the Settings object and its rates, journal, distribution and
 * auto-renew sections, raising change notification; nothing here saves the object. A few reach
 * elsewhere: a language change goes to the localizer, the saved language preference and the TLS
 * client; autostart reads and writes a registry startup entry; closing programs needs user
 * confirmation. Folder commands open a browse dialog and assign the chosen path only when the
 * dialog is confirmed.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using Ralvenor.ComTlsClient;
using Ralvenor.Localization;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.MessageBox;

namespace CService.ViewModels.Tabs;

public class SettingsViewModel : TabViewModelBase
{
    /// <summary>
    /// Setters change this object in place; no copy is taken.
    /// </summary>
    private CService.Model.Shared.Settings _settings;
    private IMessageBox _messageBoxService;
    private readonly Func<IntPtr> _getMainWinHandle;
    private readonly IComTlsClient _comTlsClient;

    public SettingsViewModel(CService.Model.Shared.Settings settings, IMessageBox messageBoxService, Func<IntPtr> getMainWinHandle, IComTlsClient comTlsClient)
    {
        _settings = settings;
        _messageBoxService = messageBoxService;
        _getMainWinHandle = getMainWinHandle;
        _comTlsClient = comTlsClient;

        // Snapshot of the languages available at construction.
        Languages = new ObservableCollection<Ralvenor.Localization.LocalizationLanguageInfo>(Ralvenor.Localization.Localizer.Instance.Languages);

        // The renew child view model gets the AutoRenew section of the same settings and a caption
        // delegate, so its caption is looked up each time it is asked for.
        RenewSettings = new RenewSettingsInternetViewModel(_messageBoxService, settings.AutoRenew,
            () => Ralvenor.Localization.Localizer.Instance.GetValue(this, nameof(Ralvenor.Localization.Global.RenewType)), true, true, true, 456);
    }

    public RenewSettingsInternetViewModel RenewSettings { get; }

    public string SourceRalvenor => string.Format(ViewModelLocalizer.GetValue(nameof(SourceRalvenor)), CommonInfo.CompanyNameShortByLang);

    #region Languages
    public ObservableCollection<Ralvenor.Localization.LocalizationLanguageInfo> Languages { get; }
    public Ralvenor.Localization.LocalizationLanguageInfo SelectedLang
    {
        get
        {
            // Null when the current language is not in the list.
            return Languages.FirstOrDefault(m => m.Id == Ralvenor.Localization.Localizer.Instance.CurrentLang);
        }
        // Switches the localizer first so CurrentLang holds the new language, then saves it, then
        // passes the converted id to the TLS client; value must be non-null.
        set
        {
            Ralvenor.Localization.Localizer.Instance.SelectLang(value.Id);
            LanguageSelectorHelper.SaveSelectedLanguage(value.Id);
            _comTlsClient.SetLanguage(Ralvenor.Localization.Localizer.Instance.CurrentLang.Value.ToLanguageId());
            OnPropertyChanged(nameof(SelectedLang));
        }
    }
    #endregion

    /// <summary>
    /// Read from the registry on every get. The setter registers a sibling executable with /HIDE;
    /// e.g. a process at C:\App\CService.exe gives "C:\App\CService.Startup.exe" /HIDE.
    /// </summary>
    public bool AutoStart
    {
        get => RegistryHelper.CheckStartup("Альфа-Сервис");
        set
        {
            if (value)
                RegistryHelper.AddStartup("Альфа-Сервис",
                    "\"" + Path.ChangeExtension(IOHelperShared.GetCurrentProcessFileName(), ".Startup.exe") + "\" /HIDE");
            else
                RegistryHelper.RemoveStartup("Альфа-Сервис");

            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Like most properties below, this passes straight through to settings and raises change
    /// notification.
    /// </summary>
    public bool FillInfoWhenStart
    {
        get => _settings.FillInfoWhenStart;
        set
        {
            _settings.FillInfoWhenStart = value;
            RaisePropertyChanged();
        }
    }

    public bool FindProgramsOnNetworkDrives
    {
        get => _settings.FindProgramsOnNetworkDrives;
        set
        {
            _settings.FindProgramsOnNetworkDrives = value;
            RaisePropertyChanged();
        }
    }

    public bool AutoRepairAfterCheck
    {
        get => _settings.AutoRepairAfterCheck;
        set
        {
            _settings.AutoRepairAfterCheck = value;
            RaisePropertyChanged();
        }
    }

    #region RatesSettings
    public RatesValSourceEnum RatesValSource
    {
        get => _settings.SettingsRates.RatesValSource;
        set
        {
            _settings.SettingsRates.RatesValSource = value;
            RaisePropertyChanged();
        }
    }

    public string RatesValDirectory
    {
        get => _settings.SettingsRates.RatesValDirectory;
        set
        {
            _settings.SettingsRates.RatesValDirectory = value;
            RaisePropertyChanged();
        }
    }

    public string RatesCRSDirectory
    {
        get => _settings.SettingsRates.RatesCRSDirectory;
        set
        {
            _settings.SettingsRates.RatesCRSDirectory = value;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region JournalSettings
    public bool JournalErrorsOnly
    {
        get => _settings.JournalSettings.ErrorsOnly;
        set
        {
            _settings.JournalSettings.ErrorsOnly = value;
            RaisePropertyChanged();
        }
    }

    public string JournalReceiverMail
    {
        get => _settings.JournalSettings.ReceiverMail;
        set
        {
            _settings.JournalSettings.ReceiverMail = value;
            RaisePropertyChanged();
        }
    }

    public string JournalSenderMail
    {
        get => _settings.JournalSettings.SenderMail;
        set
        {
            _settings.JournalSettings.SenderMail = value;
            RaisePropertyChanged();
        }
    }

    public bool UseSmtp
    {
        get => _settings.JournalSettings.UseSmtp;
        set
        {
            _settings.JournalSettings.UseSmtp = value;
            RaisePropertyChanged();
        }
    }

    public string SmtpHost
    {
        get => _settings.JournalSettings.SmtpHost;
        set
        {
            _settings.JournalSettings.SmtpHost = value;
            // A blank or whitespace host turns UseSmtp off; any other host turns it on.
            UseSmtp = !string.IsNullOrWhiteSpace(value);
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// -1 in storage means no port and shows as null in the UI; setting null writes -1 back.
    /// </summary>
    public int? SmtpPort
    {
        get => _settings.JournalSettings.SmtpPort != -1 ? _settings.JournalSettings.SmtpPort : null;
        set
        {
            _settings.JournalSettings.SmtpPort = value ?? -1;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Changes only default ports: enabling SSL moves 25 or an unset port (read as 0) to 587, and
    /// disabling it moves 587 or unset to 25. E.g. unset plus enable gives 587; port 465 is left
    /// alone.
    /// </summary>
    public bool EnableSsl
    {
        get => _settings.JournalSettings.EnableSsl;
        set
        {
            _settings.JournalSettings.EnableSsl = value;
            RaisePropertyChanged();
            if (value && (SmtpPort.GetValueOrDefault() == 25 || SmtpPort.GetValueOrDefault() == 0))
            {
                SmtpPort = 587;
            }
            else if (!value && (SmtpPort.GetValueOrDefault() == 587 || SmtpPort.GetValueOrDefault() == 0))
            {
                SmtpPort = 25;
            }
        }
    }

    public string SmtpUser
    {
        get => _settings.JournalSettings.SmtpUser;
        set
        {
            _settings.JournalSettings.SmtpUser = value;
            RaisePropertyChanged();
        }
    }

    public string SmtpPassword
    {
        get => _settings.JournalSettings.SmtpPassword;
        set
        {
            _settings.JournalSettings.SmtpPassword = value;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region ClearStorageSettings
    /// <summary>
    /// This folder lives in the AutoRenew section that RenewSettings also received.
    /// </summary>
    public string LocalStorageFolderRenew
    {
        get => _settings.AutoRenew.SaveRenewFilesPath;
        set
        {
            _settings.AutoRenew.SaveRenewFilesPath = value;
            RaisePropertyChanged();
        }
    }

    public string LocalStorageFolderDistr
    {
        get => _settings.DistrSettings.SaveFilesPath;
        set
        {
            _settings.DistrSettings.SaveFilesPath = value;
            RaisePropertyChanged();
        }
    }

    public bool DoCleanRenew
    {
        get => _settings.DoCleanRenew;
        set
        {
            _settings.DoCleanRenew = value;
            RaisePropertyChanged();
        }
    }

    public bool DoCleanDistr
    {
        get => _settings.DoCleanDistr;
        set
        {
            _settings.DoCleanDistr = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Counts of versions to keep; no range check here, so any int is stored.
    /// </summary>
    public int StoreRenewVersionsNum
    {
        get => _settings.StoreRenewVersionsNum;
        set
        {
            _settings.StoreRenewVersionsNum = value;
            RaisePropertyChanged();
        }
    }

    public int StoreDistrVersionsNum
    {
        get => _settings.StoreDistrVersionsNum;
        set
        {
            _settings.StoreDistrVersionsNum = value;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region ProgramManagementSettings
    public bool BackupFilesBeforeRenew
    {
        get => _settings.BackupFilesBeforeRenew;
        set
        {
            _settings.BackupFilesBeforeRenew = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Turning this on needs a Yes in the warning box; any other answer stores false. Turning it
    /// off applies at once. Until the user answers, the getter still returns the old value.
    /// </summary>
    public bool DoCloseProgramFiles
    {
        get => _settings.ClosePrograms;
        set
        {
            Action<bool> setAct = v =>
            {
                _settings.ClosePrograms = v;
                RaisePropertyChanged();
            };

            if (value)
            {
                // Not awaited, so the setter returns at once and the value is stored and notified
                // later from the continuation.
                Task.Run(() =>
                    _messageBoxService.ShowAsync(string.Format(ViewModelLocalizer.GetValue("CloseProgramWarn"), CommonInfo.RalvenorCServiceDisplayNameByLang),
                        ViewModelLocalizer.GetValue(nameof(Ralvenor.Localization.Global), nameof(Ralvenor.Localization.Global.Warning)), Ralvenor.Model.Shared.Enums.MessageBoxIcon.Warning,
                        _getMainWinHandle(), MessageBoxButton.Yes, MessageBoxButton.No)
                    .ContinueWith(r => setAct(r.Result == MessageBoxButton.Yes)));
            }
            else
                setAct(value);
        }
    }

    public bool DoFullDistr
    {
        get => _settings.DistrSettings.DoFullDistr;
        set
        {
            _settings.DistrSettings.DoFullDistr = value;
            RaisePropertyChanged();
        }
    }

    public bool DoFullZip
    {
        get => _settings.DistrSettings.DoFullZip;
        set
        {
            _settings.DistrSettings.DoFullZip = value;
            RaisePropertyChanged();
        }
    }

    public bool DoSfx
    {
        get => _settings.DistrSettings.DoSfx;
        set
        {
            _settings.DistrSettings.DoSfx = value;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region Commands
    /// <summary>
    /// async void wrapper because the command takes a synchronous action; the four folder pickers
    /// below follow the same pattern.
    /// </summary>
    private async void SelectRatesValDirectory()
    {
        await SelectRatesValDirectoryAsync();
    }
    private async Task SelectRatesValDirectoryAsync()
    {
        // Key says whether the dialog was confirmed and Value holds the path; assigning through
        // the property raises notification, and a cancelled dialog changes nothing.
        var result = await _messageBoxService.BrowseFolderAsync(RatesValDirectory, "Выбор каталога", true);
        if (result.Key)
            RatesValDirectory = result.Value;
    }
    /// <summary>
    /// A new command is created on each get.
    /// </summary>
    public System.Windows.Input.ICommand SelectRatesValDirectoryCommand => new RelayCommand(m => SelectRatesValDirectory());

    private async void SelectRatesCRSDirectory()
    {
        await SelectRatesCRSDirectoryAsync();
    }
    private async Task SelectRatesCRSDirectoryAsync()
    {
        var result = await _messageBoxService.BrowseFolderAsync(RatesCRSDirectory, "Выбор каталога", true);
        if (result.Key)
            RatesCRSDirectory = result.Value;
    }
    public System.Windows.Input.ICommand SelectRatesCRSDirectoryCommand => new RelayCommand(m => SelectRatesCRSDirectory());

    private async void SelectDistrDirectory()
    {
        await SelectDistrDirectoryAsync();
    }
    private async Task SelectDistrDirectoryAsync()
    {
        var result = await _messageBoxService.BrowseFolderAsync(LocalStorageFolderDistr, "Выбор каталога", true);
        if (result.Key)
            LocalStorageFolderDistr = result.Value;
    }
    public System.Windows.Input.ICommand SelectDistrDirectoryCommand => new RelayCommand(m => SelectDistrDirectory());

    private async void SelectRenewDirectory()
    {
        await SelectRenewDirectoryAsync();
    }
    private async Task SelectRenewDirectoryAsync()
    {
        var result = await _messageBoxService.BrowseFolderAsync(LocalStorageFolderRenew, "Выбор каталога", true);
        if (result.Key)
            LocalStorageFolderRenew = result.Value;
    }
    public System.Windows.Input.ICommand SelectRenewDirectoryCommand => new RelayCommand(m => SelectRenewDirectory());
    #endregion
}
