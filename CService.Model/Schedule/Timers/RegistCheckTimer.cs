using System.Diagnostics;
using CService.Model.Shared;
using NLog;
using Ralvenor.ComTlsClient;
using Ralvenor.Localization;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Helpers;

namespace CService.Model.Schedule.Timers;

/// <summary>
/// Checks the service's licence every hour. Refused: logs, writes the event-log warning, mails it
/// when an SMTP host is set (a mail failure is only logged), stops checking and calls stopAction.
/// </summary>
public class RegistCheckTimer : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly IComTlsClient _licence;
    private readonly Func<Settings> _getSettings;
    private readonly Action _stopAction;
    private readonly Timer _timer;

    /// <summary>list: the service's schedule; no rule here uses it.</summary>
    public RegistCheckTimer(IComTlsClient licence, Func<Settings> getSettings, ScheduleList list, Action stopAction)
    {
        _licence = licence;
        _getSettings = getSettings;
        _stopAction = stopAction;
        _timer = new Timer(Tick, null, Interval, Interval);
    }

    public void Dispose() => _timer.Dispose();

    private void Tick(object state)
    {
        try
        {
            _licence.CheckRegistration();
            if (_licence.GetMode() == 1) return;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            Logger.Info("No reg. Stopping...");
            EventLog.WriteEntry("CService", Text("ProgramNotRegisteredWarn"), EventLogEntryType.Warning, 0, 1);
            Mail();
            _stopAction();
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    /// <summary>The texts of the service's start (Starter) for the same event.</summary>
    private static string Text(string key) =>
        string.Format(Localizer.Instance.GetValue("CService.Model", "Starter", key), CommonInfo.RalvenorCServiceDisplayNameByLang);

    private void Mail()
    {
        try
        {
            var journal = _getSettings().JournalSettings;
            if (string.IsNullOrWhiteSpace(journal.SmtpHost)) return;
            EmailHelper.SendMail(new SmtpConnectionSettings
                {
                    Host = journal.SmtpHost,
                    Port = journal.SmtpPort,
                    UserName = journal.SmtpUser,
                    Password = journal.SmtpPassword,
                    EnableSsl = journal.EnableSsl
                }, journal.ReceiverMail, journal.SenderMail,
                Text("ServiceNoLicMailSubj"), Text("ServiceNoLicMailBody"), [], true);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}
