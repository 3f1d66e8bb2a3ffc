/*
 * Binds a schedule item's program-update settings to a view by wrapping a
 * ScheduleItemSettingsPrograms object, plus a SourceViewModel over its SourceInfo. Each property
 * setter writes straight into those models and raises a change notification. Folder pickers and
 * the DistrSettingsWindow are opened through injected services, and the affected properties are
 * announced again once they return. IsDistrSettingsCorrect is derived from DoSaveDistr and the
 * shared DistrSettings, so any change to either must be followed by a notification for it. Address
 * and IsRenewModeLocal route one editable field to either the local root directory or the FTP
 * server address, depending on the source mode.
 */
using CService.Model.Shared;
using CService.Model.Shared.Schedule;
using CService.Model.Shared.Schedule.ScheduleItemSettings;
using Ralvenor.Model.Shared.Enums;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.MessageBox;
using RalvenorSetup.Model.Shared.UIInteraction;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CService.ViewModels.Entity;

public class ScheduleItemSettingsProgramsViewModel : ViewModelExt
{
    private readonly UIInteractionClass _uIInteraction;
    private IMessageBox _messageBoxService;
    private readonly IWindowManagerCService _windowManagerCService;
    private readonly DistrSettings _distrSettings;
    private readonly ViewModelExt _windowVm;
    /// <summary>
    /// Called only when the confirmation box is about to be shown, to get the current owner window
    /// handle.
    /// </summary>
    private readonly Func<IntPtr> _getOwnerHandle;

    public ScheduleItemSettingsProgramsViewModel(
        UIInteractionClass uIInteraction,
        ScheduleItemSettingsPrograms scheduleItemSettingsPrograms,
        DistrSettings distrSettings,
        IMessageBox messageBoxService,
        IWindowManagerCService windowManagerCService,
        ViewModelExt windowVm, Func<IntPtr> getOwnerHandle)
    {
        _uIInteraction = uIInteraction;
        _messageBoxService = messageBoxService;
        // Must be assigned before Source is built below, because Source reads SourceInfo from it;
        // the field itself is declared further down.
        _scheduleItemSettingsPrograms = scheduleItemSettingsPrograms;
        _distrSettings = distrSettings;
        _getOwnerHandle = getOwnerHandle;
        _windowManagerCService = windowManagerCService;
        _windowVm = windowVm;

        // Source wraps the SourceInfo object held by the settings, so edits made through Source,
        // Address and IsRenewModeLocal land on that object.
        Source = new SourceViewModel(_scheduleItemSettingsPrograms.SourceInfo);
    }

    #region Сохранение обновления

    public bool DoSaveRenew
    {
        get => _scheduleItemSettingsPrograms.DoSaveRenew;
        set
        {
            _scheduleItemSettingsPrograms.DoSaveRenew = value;
            RaisePropertyChanged(nameof(DoSaveRenew));
        }
    }

    public string SaveRenewFolder
    {
        get => _scheduleItemSettingsPrograms.SaveRenewFolder;
        set
        {
            _scheduleItemSettingsPrograms.SaveRenewFolder = value;
            RaisePropertyChanged(nameof(SaveRenewFolder));
        }
    }

    #endregion

    #region Обновление

    public bool DoRenew
    {
        get => _scheduleItemSettingsPrograms.DoRenew;
        set
        {
            _scheduleItemSettingsPrograms.DoRenew = value;
            RaisePropertyChanged(nameof(DoRenew));
        }
    }

    #endregion

    #region Сохранение поставки

    public bool DoSaveDistr
    {
        get => _scheduleItemSettingsPrograms.DoSaveDistr;
        set
        {
            _scheduleItemSettingsPrograms.DoSaveDistr = value;
            RaisePropertyChanged(nameof(DoSaveDistr));
            // IsDistrSettingsCorrect returns true whenever DoSaveDistr is false, so toggling this
            // flag can change its result.
            RaisePropertyChanged(nameof(IsDistrSettingsCorrect));
        }
    }

    #endregion

    #region Действия перед обновлением

    public bool BeforeRenewClosePrograms
    {
        get => _scheduleItemSettingsPrograms.BeforeRenewClosePrograms;
        set
        {
            // Both branches store the flag through this helper, so the model write and its
            // notification always happen together.
            var setAct = (bool v) =>
            {
                _scheduleItemSettingsPrograms.BeforeRenewClosePrograms = v;

                RaisePropertyChanged(nameof(BeforeRenewClosePrograms));
            };
            
            // Turning the option on is not stored at once. A Yes/No warning is shown first, and
            // the model gets true only on Yes; any other answer stores false. The continuation
            // runs on a thread-pool thread, so setAct and its notification run off the calling
            // thread. If ShowAsync fails, reading r.Result throws inside the discarded
            // continuation and the flag stays as it was.
            if (value)
            {
                _ = Task.Run(() =>
                    _messageBoxService.ShowAsync(
                            string.Format(ViewModelLocalizer.GetValue("SettingsView", "CloseProgramWarn"), CommonInfo.RalvenorCServiceDisplayNameByLang),
                            ViewModelLocalizer.GetValue("Global", "Warning"),
                            Ralvenor.Model.Shared.Enums.MessageBoxIcon.Warning, _getOwnerHandle(),
                            MessageBoxButton.Yes, MessageBoxButton.No)
                        .ContinueWith(r => setAct(r.Result == MessageBoxButton.Yes)));
            }
            else
            {
                // Turning the option off needs no confirmation and is stored immediately.
                setAct(value);
            }
        }
    }

    public bool BeforeRenewCheckRepair
    {
        get => _scheduleItemSettingsPrograms.BeforeRenewCheckRepair;
        set
        {
            _scheduleItemSettingsPrograms.BeforeRenewCheckRepair = value;
            RaisePropertyChanged(nameof(BeforeRenewCheckRepair));
        }
    }

    #endregion

    private SourceViewModel _source;
    private ScheduleItemSettingsPrograms _scheduleItemSettingsPrograms;

    public SourceViewModel Source
    {
        get => _source;
        set
        {
            _source = value;
            RaisePropertyChanged(nameof(Source));
        }
    }

    public string Address
    {
        // Reads the field that matches the current mode: with IsRenewModeLocal true it returns
        // LocalRootDir, otherwise FtpServerAddr.
        get => _source.IsRenewModeLocal ? _source.LocalRootDir : _source.FtpServerAddr;
        set
        {
            // Only the field for the current mode is written; the other keeps its earlier value.
            if (_source.IsRenewModeLocal) _source.LocalRootDir = value;
            else _source.FtpServerAddr = value;

            OnPropertyChanged("Address");
        }
    }
    
    public bool IsRenewModeLocal
    {
        get => _source.IsRenewModeLocal;
        set
        {
            _source.IsRenewModeLocal = value;
            OnPropertyChanged("IsRenewModeLocal");
            // Switching the mode changes which field Address reads, so Address is announced as
            // well.
            OnPropertyChanged("Address");
        }
    }

    public ICommand SelectSaveRenewFolderCommand
    {
        // A new RelayCommand is created on every read of the property.
        get => new RelayCommand(m => SelectSaveRenewFolder());
    }

    /// <summary>
    /// async void bridge that lets the command's synchronous delegate start the awaited folder
    /// selection.
    /// </summary>
    private async void SelectSaveRenewFolder()
    {
        await SelectSaveRenewFolderAsync();
    }

    private async Task SelectSaveRenewFolderAsync()
    {
        // Browsing starts at the current folder. The returned Value is used only when Key is true;
        // otherwise the setting is left unchanged.
        var data = await _messageBoxService.BrowseFolderAsync(SaveRenewFolder, "Выбор каталога", true);
        if (data.Key)
        {
            SaveRenewFolder = data.Value;
        }
    }

    public RelayCommand DistrSettingsClickCommand
    {
        get => new RelayCommand(m => DistrSettingsClick());
    }

    public string SettingsIcon
    {
        get => "pack://application:,,,/CService.UI.WPF;component/Images/TabsPRILEDOR/Settings.png";
    }

    public async void DistrSettingsClick()
    {
        await DistrSettingsClickAsync();
    }

    public async Task DistrSettingsClickAsync()
    {
        // Awaited so that IsDistrSettingsCorrect is announced only after the window returns,
        // because _distrSettings was passed to it and its values feed that property.
        await _windowManagerCService.DistrSettingsWindow(
            _uIInteraction, _distrSettings,
            true, true, _windowVm);
        RaisePropertyChanged(nameof(IsDistrSettingsCorrect));
    }
    
    public ICommand SelectSourceLocalDirectoryCommand
    {
        get => new RelayCommand(m => SelectSourceLocalDirectory());
    }

    private async void SelectSourceLocalDirectory()
    {
        await SelectSourceLocalDirectoryAsync();
    }

    private async Task SelectSourceLocalDirectoryAsync()
    {
        // Starts from Address and writes back through Address. In FTP mode this means the picker
        // starts from the FTP address text and the chosen folder is stored in FtpServerAddr.
        var data = await _messageBoxService.BrowseFolderAsync(Address, "Выбор каталога", true);
        if (data.Key)
        {
            Address = data.Value;
        }
    }

    /// <summary>
    /// True when DoSaveDistr is off. Otherwise SaveFilesPath must pass IsValidPath and at least one
    /// of DoDownload, DoFullDistr, DoFullZip or DoSfx must be set. For example, DoSaveDistr on with
    /// a valid path but all four flags off gives false.
    /// </summary>
    public bool IsDistrSettingsCorrect
    {
        get
        {
            if (!DoSaveDistr) return true;
            
            if (!_distrSettings.SaveFilesPath.IsValidPath())
                return false;

            if (!(_distrSettings.DoDownload || _distrSettings.DoFullDistr || _distrSettings.DoFullZip || _distrSettings.DoSfx))
                return false;

            return true;
        }
    }
}

/// <summary>
/// Thin wrapper over AutoRenewIniMemory; each setter writes through and raises a notification under
/// its own name only.
/// </summary>
public class SourceViewModel : ViewModelExt
{
    private AutoRenewIniMemory _autoRenewIniMemory;
    
    public SourceViewModel(AutoRenewIniMemory autoRenewIniMemory)
    {
        _autoRenewIniMemory = autoRenewIniMemory;
    }
    
    public bool IsRenewModeLocal
    {
        get => _autoRenewIniMemory.IsRenewModeLocal;
        set
        {
            _autoRenewIniMemory.IsRenewModeLocal = value;
            
            RaisePropertyChanged(nameof(IsRenewModeLocal));
        }
    }
    

    public string FtpServerAddr
    {
        get => _autoRenewIniMemory.FtpServerAddr;
        set
        {
            _autoRenewIniMemory.FtpServerAddr = value;
            RaisePropertyChanged(nameof(FtpServerAddr));
        }
    }
    
    public string LocalRootDir
    {
        get => _autoRenewIniMemory.LocalRootDir;
        set
        {
            _autoRenewIniMemory.LocalRootDir = value;
            RaisePropertyChanged(nameof(LocalRootDir));
        }
    }
}
