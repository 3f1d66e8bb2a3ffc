using CService.Model.Shared.Schedule;
using NLog;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.LogJournals;

namespace CService.Model.Schedule.Runners;

/// <summary>
/// Mails a run's journal rows (errors only when the item asks) with the item's mail settings, the
/// global ones filling its empty fields; SSL goes with the host used. Nothing is sent without rows.
/// </summary>
internal class RunJournalMail
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly ScheduleItem _item;
    private readonly JournalSettings _global;

    public RunJournalMail(ScheduleItem item, JournalSettings global)
    {
        _item = item;
        _global = global;
    }

    /// <summary>A failure is logged and passed to onError, not thrown.</summary>
    public void Send(IEnumerable<LogJournalItem> rows, Action<string> onError)
    {
        var own = _item.JournalSettings;
        var sent = rows.Where(m => !own.ErrorsOnly || m.Status == LogJournalStatusEnum.Error).ToArray();
        if (sent.Length == 0) return;
        var ownHost = !string.IsNullOrWhiteSpace(own.SmtpHost);
        try
        {
            EmailHelper.SendMail(new SmtpConnectionSettings
                {
                    Host = ownHost ? own.SmtpHost : _global.SmtpHost,
                    Port = own.SmtpPort != -1 ? own.SmtpPort : _global.SmtpPort,
                    UserName = Or(own.SmtpUser, _global.SmtpUser),
                    Password = Or(own.SmtpPassword, _global.SmtpPassword),
                    EnableSsl = ownHost ? own.EnableSsl : _global.EnableSsl
                }, Or(own.ReceiverMail, _global.ReceiverMail), Or(own.SenderMail, _global.SenderMail),
                $"{CommonInfo.RalvenorCServiceDisplayNameByLang}: {_item.Name}",
                string.Join(Environment.NewLine, sent.Select(m => $"{m.Dated:yyyy-MM-dd HH:mm:ss} {m.Status} {m.Program}: {m.Message} ({m.Comment})")),
                [], false);
        }
        catch (Exception e)
        {
            Logger.Error(e, "Journal not mailed");
            onError($"Journal not mailed: {e.Message}");
        }
    }

    private static string Or(string own, string global) => string.IsNullOrWhiteSpace(own) ? global : own;
}
