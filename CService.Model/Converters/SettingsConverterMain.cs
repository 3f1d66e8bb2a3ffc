using CService.Model.Schedule;
using CService.Model.Shared;
using CService.Model.Shared.Schedule;
using NLog;

namespace CService.Model.Converters;

/// <summary>
/// Settings without a SettingsVersion come from an older release, whose schedule items carried the
/// journal mail and distribution settings: the first item's non-empty ones fill the empty global
/// ones, the version is stamped and the settings are saved.
/// </summary>
public class SettingsConverterMain
{
    private const string CurrentVersion = "1";
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly Settings _settings;
    private readonly ScheduleList _scheduleList;

    public SettingsConverterMain(Settings settings, ScheduleList scheduleList)
    {
        _settings = settings;
        _scheduleList = scheduleList;
    }

    /// <summary>The settings, converted when they were old; on any failure unchanged, with converted false.</summary>
    public Settings TryConvertSafe(out bool converted)
    {
        converted = false;
        if (!string.IsNullOrEmpty(_settings.SettingsVersion)) return _settings;
        var journal = _settings.JournalSettings.Clone();
        var distr = _settings.DistrSettings.Clone();
        try
        {
            var items = _scheduleList.GetSafe().ToArray();
            var itemJournal = items.Select(m => m.JournalSettings).FirstOrDefault(m => !IsEmpty(m));
            if (IsEmpty(journal) && itemJournal != null) _settings.JournalSettings.FillFrom(itemJournal);
            var itemDistr = items.Select(m => m.DistrSettings).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.SaveFilesPath));
            if (string.IsNullOrWhiteSpace(distr.SaveFilesPath) && itemDistr != null)
            {
                _settings.DistrSettings.FillFrom(itemDistr);
                _settings.DistrSettings.IsIndividual = false;
            }
            _settings.SettingsVersion = CurrentVersion;
            _settings.Save();
            converted = true;
        }
        catch (Exception e)
        {
            Logger.Error(e, "Settings not converted");
            _settings.JournalSettings.FillFrom(journal);
            _settings.DistrSettings.FillFrom(distr);
            _settings.SettingsVersion = string.Empty;
        }
        return _settings;
    }

    private static bool IsEmpty(JournalSettings settings) => string.IsNullOrWhiteSpace(settings.SmtpHost) && string.IsNullOrWhiteSpace(settings.ReceiverMail);
}
