/*
 * Binds a schedule item's rates settings to a view. Each property writes straight into the
 * ScheduleItemSettingsRates object and raises a change notification under its own name. Two folder
 * commands open a folder browser through IMessageBox, starting at the current directory, and store
 * the chosen path back through the property so the model and the notification stay in step.
 * RatesSourceRalvenor is a read-only label built from a localized template and the company short
 * name by language.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule.ScheduleItemSettings;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;

namespace CService.ViewModels.Entity;

public class ScheduleItemSettingsRatesViewModel : ViewModelExt
{
    /// <summary>
    /// Used only for the two folder browsers below.
    /// </summary>
    private IMessageBox _messageBoxService;
    private ScheduleItemSettingsRates _scheduleItemSettingsRates;

    public ScheduleItemSettingsRatesViewModel(ScheduleItemSettingsRates scheduleItemSettingsRates, IMessageBox messageBoxService)
    {
        _messageBoxService = messageBoxService;
        _scheduleItemSettingsRates = scheduleItemSettingsRates;
    }

    /// <summary>
    /// Rebuilt on every read: the localized template receives CompanyNameShortByLang as its single
    /// format argument.
    /// </summary>
    public string RatesSourceRalvenor
        => string.Format(ViewModelLocalizer.GetValue("ScheduleSettingsRatesView", "RatesSourceRalvenor"), RalvenorSetup.Model.Shared.CommonInfo.CompanyNameShortByLang);
    
    public RatesValSourceEnum RatesValSource
    {
        get => _scheduleItemSettingsRates.RatesValSource;
        set
        {
            _scheduleItemSettingsRates.RatesValSource = value;
            RaisePropertyChanged(nameof(RatesValSource));
        }
    }
    
    public bool DoSaveVal
    {
        get => _scheduleItemSettingsRates.DoSaveVal;
        set
        {
            _scheduleItemSettingsRates.DoSaveVal = value;
            RaisePropertyChanged(nameof(DoSaveVal));
        }
    }

    public bool DoSaveCRS
    {
        get => _scheduleItemSettingsRates.DoSaveCRS;
        set
        {
            _scheduleItemSettingsRates.DoSaveCRS = value;
            RaisePropertyChanged(nameof(DoSaveCRS));
        }
    }

    public string RatesValDirectory
    {
        get => _scheduleItemSettingsRates.RatesValDirectory;
        set
        {
            _scheduleItemSettingsRates.RatesValDirectory = value;
            RaisePropertyChanged(nameof(RatesValDirectory));
        }
    }

    public string RatesCRSDirectory
    {
        get => _scheduleItemSettingsRates.RatesCRSDirectory;
        set
        {
            _scheduleItemSettingsRates.RatesCRSDirectory = value;
            RaisePropertyChanged(nameof(RatesCRSDirectory));
        }
    }
    
    public ICommand SelectRatesValFolderCommand
    {
        // A new RelayCommand is created on every read of the property.
        get => new RelayCommand(m => SelectRatesValFolder());
    }

    /// <summary>
    /// async void bridge that lets the command's synchronous delegate start the awaited browse.
    /// </summary>
    private async void SelectRatesValFolder()
    {
        await SelectRatesValFolderAsync();
    }

    private async Task SelectRatesValFolderAsync()
    {
        // Browsing starts at the current directory. Value is taken only when Key is true;
        // otherwise RatesValDirectory stays as it was.
        var data = await _messageBoxService.BrowseFolderAsync(RatesValDirectory, "Выбор каталога", true);
        if (data.Key)
        {
            RatesValDirectory = data.Value;
        }
    }
    
    
    public ICommand SelectRatesCRSFolderCommand
    {
        get => new RelayCommand(m => SelectRatesCRSFolder());
    }

    private async void SelectRatesCRSFolder()
    {
        await SelectRatesCRSFolderAsync();
    }

    private async Task SelectRatesCRSFolderAsync()
    {
        // Same flow as for RatesValDirectory, but for the CRS directory; assigning through the
        // property also raises its notification.
        var data = await _messageBoxService.BrowseFolderAsync(RatesCRSDirectory, "Выбор каталога", true);
        if (data.Key)
        {
            RatesCRSDirectory = data.Value;
        }
    }
}
