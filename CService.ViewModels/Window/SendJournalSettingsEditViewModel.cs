using CService.Model.Shared.Schedule;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;

namespace CService.ViewModels.Window;

/// <summary>
/// Edits a copy of a job's journal mail settings. Ok writes the copy back into the job's settings
/// and closes with true; Cancel closes with false and leaves them untouched. Empty fields are
/// filled from the base (global) settings when the journal is mailed, not here.
/// </summary>
public class SendJournalSettingsEditViewModel : ViewModelExt<bool>
{
    private readonly JournalSettings _settings;
    private readonly JournalSettings _edited;

    public SendJournalSettingsEditViewModel(JournalSettings settings, JournalSettings baseSettings, IMessageBox messageBoxService)
    {
        _settings = settings;
        _edited = settings.Clone();
    }

    /// <summary>The dialog shows no message box of its own, so the handle is not kept.</summary>
    public void SetWindowHandle(IntPtr handle) { }

    public bool ErrorsOnly
    {
        get => _edited.ErrorsOnly;
        set { _edited.ErrorsOnly = value; RaisePropertyChanged(); }
    }

    public string ReceiverMail
    {
        get => _edited.ReceiverMail;
        set { _edited.ReceiverMail = value; RaisePropertyChanged(); }
    }

    public string SenderMail
    {
        get => _edited.SenderMail;
        set { _edited.SenderMail = value; RaisePropertyChanged(); }
    }

    public string SmtpHost
    {
        get => _edited.SmtpHost;
        set
        {
            _edited.SmtpHost = value;
            _edited.UseSmtp = !string.IsNullOrWhiteSpace(value);
            RaisePropertyChanged();
        }
    }

    /// <summary>-1 in the settings means no port and shows as an empty field.</summary>
    public int? SmtpPort
    {
        get => _edited.SmtpPort != -1 ? _edited.SmtpPort : null;
        set { _edited.SmtpPort = value ?? -1; RaisePropertyChanged(); }
    }

    public bool EnableSsl
    {
        get => _edited.EnableSsl;
        set { _edited.EnableSsl = value; RaisePropertyChanged(); }
    }

    public string SmtpUser
    {
        get => _edited.SmtpUser;
        set { _edited.SmtpUser = value; RaisePropertyChanged(); }
    }

    public string SmtpPassword
    {
        get => _edited.SmtpPassword;
        set { _edited.SmtpPassword = value; RaisePropertyChanged(); }
    }

    public RelayCommand OnClickOkCommand => new(m =>
    {
        _settings.FillFrom(_edited);
        Close(true);
    });

    public RelayCommand OnClickCancelCommand => new(m => Close(false));
}
