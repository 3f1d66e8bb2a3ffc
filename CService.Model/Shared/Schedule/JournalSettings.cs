namespace CService.Model.Shared.Schedule;

/// <summary>Mailing of the journal after a run; the global object is the base for every job's copy.</summary>
public class JournalSettings
{
    public bool IsActive { get; set; }
    public bool ErrorsOnly { get; set; }
    public string ReceiverMail { get; set; }
    public string SenderMail { get; set; }
    public bool UseSmtp { get; set; }
    public string SmtpHost { get; set; }

    /// <summary>-1 means not set.</summary>
    public int SmtpPort { get; set; } = -1;

    public bool EnableSsl { get; set; }
    public string SmtpUser { get; set; }
    public string SmtpPassword { get; set; }

    public JournalSettings Clone() => (JournalSettings)MemberwiseClone();

    public void FillFrom(JournalSettings other)
    {
        IsActive = other.IsActive;
        ErrorsOnly = other.ErrorsOnly;
        ReceiverMail = other.ReceiverMail;
        SenderMail = other.SenderMail;
        UseSmtp = other.UseSmtp;
        SmtpHost = other.SmtpHost;
        SmtpPort = other.SmtpPort;
        EnableSsl = other.EnableSsl;
        SmtpUser = other.SmtpUser;
        SmtpPassword = other.SmtpPassword;
    }
}
