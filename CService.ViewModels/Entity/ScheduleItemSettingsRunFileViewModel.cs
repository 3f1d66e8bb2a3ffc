/*
 * Lets a view edit the file a schedule item runs and its parameters, writing straight through to
 * ScheduleItemSettingsRunFile; RunFile maps to the model's FileName. The select command opens a
 * file browser starting at the current RunFile and keeps only the first returned path.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using CService.Model.Shared;
using CService.Model.Shared.Schedule.ScheduleItemSettings;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;

namespace CService.ViewModels.Entity;

public class ScheduleItemSettingsRunFileViewModel : ViewModelExt
{
    private readonly IMessageBox _messageBoxService;
    private readonly ScheduleItemSettingsRunFile _scheduleItemSettingsRunFile;

    public ScheduleItemSettingsRunFileViewModel(ScheduleItemSettingsRunFile scheduleItemSettingsRunFile,  IMessageBox messageBoxService)
    {
        _messageBoxService = messageBoxService;
        _scheduleItemSettingsRunFile = scheduleItemSettingsRunFile;
    }
    
    public string RunFile
    {
        get => _scheduleItemSettingsRunFile.FileName;
        set
        {
            _scheduleItemSettingsRunFile.FileName = value;
            RaisePropertyChanged(nameof(RunFile));
        }
    }
    
    public string Parameters
    {
        get => _scheduleItemSettingsRunFile.Parameters;
        set
        {
            _scheduleItemSettingsRunFile.Parameters = value;
            RaisePropertyChanged(nameof(Parameters));
        }
    }

    public ICommand SelectRunFileCommand
    {
        // A new RelayCommand is created on every read of the property.
        get => new RelayCommand(m => SelectRunFile());
    }

    private async void SelectRunFile()
    {
        await SelectRunFileAsync();
    }

    private async Task SelectRunFileAsync()
    {
        // Value is a list of paths. Only its first element is stored, and nothing changes unless
        // Key is true.
        var data = await _messageBoxService.BrowseFileAsync("*", string.Empty, true,
            RunFile, false, ViewModelLocalizer.GetValue("SelectFile"));
        if (data.Key)
        {
            RunFile = data.Value[0];
        }
    }
}
