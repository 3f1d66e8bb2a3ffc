/*
 * Lets the user install, start or stop a Windows service and open help, news, about, support,
 * setup and registration tools. The constructor reads the initial status from the status monitor
 * and subscribes to its changes. UpdateServiceStatus caches each new status and raises change
 * notifications for the button text, the enabled flag and the tooltip, which are all computed from
 * that cached status, the user's admin role and the registration mode. Registration events from
 * the TLS client re-raise the same notifications. Installing runs as a task chain that disables
 * the button while it works, then re-enables it and asks the monitor for a fresh check.
 */
using CService.Model.ServiceMonitor;
using Ralvenor.ComTlsClient;
using Ralvenor.Model.Shared.Enums;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.RalvenorToolsWrappers;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.MessageBox;
using RalvenorSetup.Model.Shared.UIInteraction;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CService.ViewModels.Tabs;

public class ServiceViewModel : TabViewModelBase
{
    private readonly IServiceStatusMonitor _serviceStatusMonitor;
    /// <summary>
    /// Base pack URI for the tab's icons; each Icon property appends a file name to it, so images
    /// resolve from a WPF resource assembly rather than from disk.
    /// </summary>
    private readonly string ServiceIconsPath = "pack://application:,,,/CService.UI.WPF;component/Images/ServicePRILEDOR";
    private readonly UIInteractionClass _uIInteraction;
    private readonly IMessageBox _messageBoxService;
    private readonly IHelpService _helpService;
    private readonly IRalvenorToolsWrapper _ralvenorTools;
    private readonly IComTlsClient _comTlsClient;
    private readonly Func<IntPtr> _getMainWinHandle;
    /// <summary>
    /// Cached status; bound properties read this instead of querying the monitor, so they change
    /// only when UpdateServiceStatus sees a different value.
    /// </summary>
    private ServiceStatus _currentStatus;
    /// <summary>
    /// True while an install is in progress; it forces IsAdminModeAndActive to false so the button
    /// cannot start a second install.
    /// </summary>
    private bool _isStartServiceFreezed = false;

    public ServiceViewModel(UIInteractionClass uIInteraction, IMessageBox messageBoxService, IHelpService helpService, IServiceStatusMonitor serviceStatusMonitor, IRalvenorToolsWrapper ralvenorTools, IComTlsClient comTlsClient, Func<IntPtr> getMainWinHandle)
    {
        _uIInteraction = uIInteraction;
        _messageBoxService = messageBoxService;
        _helpService = helpService;
        _serviceStatusMonitor = serviceStatusMonitor;
        _ralvenorTools = ralvenorTools;
        _comTlsClient = comTlsClient;
        // A registration check can change IsRegistered, so its handler re-raises every property
        // that depends on it.
        _comTlsClient.OnRegistCheck += _comTlsClient_OnRegistCheck;
        _getMainWinHandle = getMainWinHandle;

        serviceStatusMonitor.OnStatusChanged += UpdateServiceStatus;

        // Seeds the cache so the first binding shows a real status before any OnStatusChanged
        // event arrives.
        _currentStatus = _serviceStatusMonitor.GetCurrentStatus();
    }

    /// <summary>
    /// Only mode 1 counts as registered; every other mode value reads as unregistered.
    /// </summary>
    public bool IsRegistered => _comTlsClient.GetMode() == 1;

    private void _comTlsClient_OnRegistCheck()
    {
        OnPropertyChanged(nameof(IsRegistered));
        RaisePropertyChanged(nameof(InstallServiceButtonText));
        OnPropertyChanged(nameof(IsAdminModeAndActive));
        OnPropertyChanged(nameof(ToolTipStartService));
    }

    /// <summary>
    /// Comparing with the cache skips notifications when the monitor fires with an unchanged
    /// status; e.g. Inactive to Running switches the button text from the StartService key to
    /// StopService.
    /// </summary>
    private void UpdateServiceStatus()
    {
        ServiceStatus newStatus = _serviceStatusMonitor.GetCurrentStatus();
        if (newStatus != _currentStatus)
        {
            _currentStatus = newStatus;
            RaisePropertyChanged(nameof(InstallServiceButtonText));
            RaisePropertyChanged(nameof(IsAdminModeAndActive));
            OnPropertyChanged(nameof(ToolTipStartService));
        }
    }


    /// <summary>
    /// Any status other than Inactive or Running falls to the SetupService text, because the same
    /// command both installs and starts.
    /// </summary>
    public string InstallServiceButtonText => _currentStatus switch
    {
        ServiceStatus.Inactive => ViewModelLocalizer.GetValue("StartService"),
        ServiceStatus.Running => ViewModelLocalizer.GetValue("StopService"),
        _ => ViewModelLocalizer.GetValue("SetupService")
    };

    public bool IsAdminMode => RolesHelper.IsUserAdmin();

    private bool IsStartServiceFreezed
    {
        get => _isStartServiceFreezed;
        set
        {
            _isStartServiceFreezed = value;
            OnPropertyChanged(nameof(IsAdminModeAndActive));
        }
    }

    /// <summary>
    /// Enabled for admins, outside an install, and when the service is running (so it can always be
    /// stopped) or registration is present. E.g. admin, unregistered, Inactive gives false; the
    /// same admin with Running gives true.
    /// </summary>
    public bool IsAdminModeAndActive => IsAdminMode && !IsStartServiceFreezed && (_currentStatus == ServiceStatus.Running || IsRegistered);

    /// <summary>
    /// A new command is built on each get. If not running, admins get a background install and
    /// non-admins a warning. If running, the service is stopped on the calling thread. Both paths
    /// end with a status check.
    /// </summary>
    public RelayCommand InstallServiceCommand => new(m =>
    {
        if (_currentStatus != ServiceStatus.Running)
        {
            if (IsAdminMode)
            {
                // Plain ContinueWith runs after its antecedent whatever the outcome, so the final
                // step clears the freeze and re-checks even when the middle step fails.
                _ = Task.Run(() => IsStartServiceFreezed = true)
                .ContinueWith(_ =>
                {
                    try
                    {
                        // Picks the 64- or 32-bit service executable by process bitness, quotes
                        // its full path and appends the /service argument; errors are shown, not
                        // rethrown.
                        WinServiceHelper.InstallAndStart("PriledorService", "QUADEVAN-Сервис", CmdHelper.IncludeQuotes(Path.Combine(IOHelperShared.GetCurrentDirectory(), Environment.Is64BitProcess ? "CService.Service.exe" : "CService.Service32.exe"), true) + " /service");
                    }
                    catch (Exception ex)
                    {
                        // Not awaited, so the chain goes on to unfreeze while the error box is
                        // still open.
                        _ = _messageBoxService.ShowAsync(string.Format(ViewModelLocalizer.GetValue("ErrServiceStart"), ex.Message), ViewModelLocalizer.GetValue(nameof(Ralvenor.Localization.Global), nameof(Ralvenor.Localization.Global.Error)), MessageBoxIcon.Error, _getMainWinHandle(), MessageBoxButton.Ok);
                    }
                })
                .ContinueWith(_ =>
                {
                    IsStartServiceFreezed = false;
                    _serviceStatusMonitor.ExecuteCheck();
                });
            }
            else
            {
                _ = _messageBoxService.ShowAsync(ViewModelLocalizer.GetValue("WarnAdminRequire"), ViewModelLocalizer.GetValue(nameof(Ralvenor.Localization.Global), nameof(Ralvenor.Localization.Global.Warning)), MessageBoxIcon.Warning, _getMainWinHandle(), MessageBoxButton.Ok);
                // Returns before the final check because nothing was changed.
                return;
            }
        }
        else
        {
            try
            {
                WinServiceHelper.StopService("PriledorService");
            }
            catch (Exception ex)
            {
                _ = _messageBoxService.ShowAsync(string.Format(ViewModelLocalizer.GetValue("ErrServiceStop"), ex.Message), ViewModelLocalizer.GetValue(nameof(Ralvenor.Localization.Global), nameof(Ralvenor.Localization.Global.Error)), MessageBoxIcon.Error, _getMainWinHandle(), MessageBoxButton.Ok);
            }
        }
        // On the install path this runs right after the chain is scheduled, before installation
        // finishes; the chain's last step runs its own check.
        _serviceStatusMonitor.ExecuteCheck();
    });

    public RelayCommand HelpCommand => new(m => ShowHelp());
    /// <summary>
    /// async void because a command starts it; everything is wrapped in try/catch since exceptions
    /// from async void cannot reach a caller.
    /// </summary>
    private async void ShowHelp()
    {
        try
        {
            var file = string.Empty;
            // Inserts "_" plus the current language name before the extension; a language named X
            // gives cservice_X.chm.
            var fileName = Path.GetFileNameWithoutExtension("cservice.chm") + @"_" + Ralvenor.Localization.Localizer.Instance.CurrentLang.ToString() + Path.GetExtension("cservice.chm");
            {
                // English skips the localized lookup and goes straight to the base file.
                if (Ralvenor.Localization.Localizer.Instance.CurrentLang != Ralvenor.Localization.LocalizationLanguage.Eng)
                {
                    var path = Path.Combine(IOHelperShared.GetCurrentDirectory(), fileName);
                    if (File.Exists(path))
                        file = path;
                }
            }
            // Falls back to the base help file when no localized file was found.
            if (string.IsNullOrEmpty(file))
            {
                fileName = "cservice.chm";
                var path = Path.Combine(IOHelperShared.GetCurrentDirectory(), fileName);
                if (File.Exists(path))
                    file = path;
            }
            // If neither candidate exists, the error box names the base file.
            if (File.Exists(file))
            {
                // fileName matches the file that was resolved (localized or base) and becomes the
                // name of any local copy.
                await _helpService.ShowHelp(GetLocalHelpFile(file, fileName));
            }
            else
            {
                await _messageBoxService.ShowAsync(this, string.Format(ViewModelLocalizer.GetValue(nameof(Ralvenor.Localization.Errors), nameof(Ralvenor.Localization.Errors.HelpNotFound)), "cservice.chm"), ViewModelLocalizer.GetValue(nameof(Ralvenor.Localization.Global), nameof(Ralvenor.Localization.Global.Error)), MessageBoxIcon.Error, _getMainWinHandle(), MessageBoxButton.Ok);
            }
        }
        catch (Exception ex)
        {
            _ = _messageBoxService.ShowAsync(ex.Message, ViewModelLocalizer.GetValue(nameof(Ralvenor.Localization.Global), nameof(Ralvenor.Localization.Global.Error)), MessageBoxIcon.Error, _getMainWinHandle(), MessageBoxButton.Ok);
        }
    }

    /// <summary>
    /// Help on a network path is copied to the current directory, or to the setup temp directory if
    /// that is also on the network. An existing copy is reused without comparing contents, so an
    /// older copy is kept. Local paths are returned unchanged.
    /// </summary>
    private string GetLocalHelpFile(string path, string fileName)
    {
        if (IOHelperShared.IsNetworkPath(path))
        {
            string tempFolder = IOHelperShared.GetCurrentDirectory();
            if (IOHelperShared.IsNetworkPath(tempFolder))
                tempFolder = IOHelperShared.GetSetupTempDirectory();

            string localPath = Path.Combine(tempFolder, fileName);
            if (Path.Exists(localPath))
                return localPath;

            IOHelperShared.CopyFile(path, localPath);
            return localPath;
        }
        else
            return path;
    }

    /// <summary>
    /// Checked in order: non-admin first, then unregistered, then status. A running but
    /// unregistered service therefore shows the no-registration tip even though the button stays
    /// enabled.
    /// </summary>
    public string ToolTipStartService
    {
        get
        {
            if (!IsAdminMode)
                return ViewModelLocalizer.GetValue("ToolTipNotAdmin");
            else if (!IsRegistered)
                return ViewModelLocalizer.GetValue("ToolTipNoReg");

            return _currentStatus switch
            {
                ServiceStatus.Inactive => string.Format(ViewModelLocalizer.GetValue("ToolTipStartService"), CommonInfo.RalvenorCServiceDisplayNameByLang),
                ServiceStatus.Running => string.Format(ViewModelLocalizer.GetValue("ToolTipStopService"), CommonInfo.RalvenorCServiceDisplayNameByLang),
                _ => string.Format(ViewModelLocalizer.GetValue("ToolTipSetupService"), CommonInfo.RalvenorCServiceDisplayNameByLang)
            };
        }
    }

    public string ToolTipNews => ViewModelLocalizer.GetValue("ToolTipNews");

    public string ToolTipAbout => ViewModelLocalizer.GetValue("ToolTipAbout");

    public string ToolTipSupportRequest => string.Format(ViewModelLocalizer.GetValue("ToolTipSupportRequest"), CommonInfo.CompanyNameByLang);

    public string ToolTipRegistration => ViewModelLocalizer.GetValue("ToolTipRegistration");

    public string ToolTipHelp => ViewModelLocalizer.GetValue("ToolTipHelp");

    public string ToolTipOpenSetup => ViewModelLocalizer.GetValue("ToolTipOpenSetup");

    #region Commands

    public RelayCommand NewsCommand => new(m => _ralvenorTools.NewsShow(Path.Combine(IOHelperShared.GetCurrentDirectory(), "news.rtf"), string.Format(ViewModelLocalizer.GetValue("News"), CommonInfo.RalvenorCServiceDisplayNameByLang), false));

    /// <summary>
    /// The year range runs from 1996 to the current year.
    /// </summary>
    public RelayCommand AboutCommand => new(m => _ralvenorTools.AboutBox(CommonInfo.RalvenorCServiceDisplayNameByLang, string.Empty, $"1996-{DateTime.Now.Year}", string.Empty, string.Empty, 0));

    public RelayCommand SupportRequestCommand => new(m => _ralvenorTools.SupportRequest(IOHelperShared.GetCurrentDirectory(), string.Empty, 0));

    /// <summary>
    /// Quotes the setup path so spaces survive; if the file is missing, the command does nothing.
    /// </summary>
    public RelayCommand CheckCommand => new(m =>
    {
        string fileName = Path.Combine(IOHelperShared.GetCurrentDirectory(), CommonInfo.SetupExeFileName);
        if (File.Exists(fileName))
            CmdHelper.RunCmd("\"" + fileName + "\"");
    });

    /// <summary>
    /// Opens the registration dialog, then runs a registration check.
    /// </summary>
    public RelayCommand RegistrationCommand => new(m =>
    {
        _comTlsClient.OpenDialog();
        _comTlsClient.CheckRegistration(false, true);
    });

    /// <summary>
    /// Each icon is ServiceIconsPath plus a file name.
    /// </summary>
    public string IconAbout => ServiceIconsPath + "/About.png";
    public string IconHelp => ServiceIconsPath + "/Help.png";
    public string IconNews => ServiceIconsPath + "/News.png";
    public string IconOpenSetup => ServiceIconsPath + "/OpenSetup.png";
    public string IconRegistration => ServiceIconsPath + "/Registration.png";
    public string IconSupportRequest => ServiceIconsPath + "/SupportRequest.png";
    public string IconInstallService => ServiceIconsPath + "/InstallService.png";
    #endregion
}
