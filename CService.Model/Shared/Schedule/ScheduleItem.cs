using System.Text.Json;
using System.Text.Json.Serialization;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule.ScheduleItemSettings;

namespace CService.Model.Shared.Schedule;

public class ScheduleItem
{
    /// <summary>
    /// Read-only properties such as the Is*Selected flags are not written. Enums are stored by
    /// name, so reordering members keeps old rows readable but renaming them does not.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Deserialization uses this constructor, so the property initializers supply the defaults for
    /// properties missing from stored JSON.
    /// </summary>
    [JsonConstructor]
    internal ScheduleItem()
    {
    }

    /// <summary>A new active job whose sub-settings start as copies of the global ones.</summary>
    public ScheduleItem(Settings settings)
    {
        IsActive = true;
        ScheduleType = ScheduleItemTypeEnum.AutoRenewSelected;
        // Cloned, not shared, so editing the job never changes the global settings.
        SettingsPrograms = new ScheduleItemSettingsPrograms
        {
            DoRenew = true,
            SourceInfo = settings.AutoRenew.Clone(),
            SaveRenewFolder = settings.AutoRenew.SaveRenewFilesPath,
            BeforeRenewClosePrograms = settings.ClosePrograms
        };
        SettingsRates = settings.SettingsRates.Clone();
        DistrSettings = settings.DistrSettings.Clone();
        // These flags are changed only on the copies; the global settings keep their own values.
        DistrSettings.IsIndividual = false;
        JournalSettings = settings.JournalSettings.Clone();
        JournalSettings.IsActive = false;
    }

    /// <summary>The schedule row's id, 0 until the item is first written.</summary>
    [JsonIgnore]
    public long Id { get; internal set; }

    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public ScheduleItemTypeEnum ScheduleType { get; set; }
    public SchedulePeriod SchedulePeriod { get; set; } = new();
    public ScheduleItemSettingsPrograms SettingsPrograms { get; set; } = new();
    public ScheduleItemSettingsRates SettingsRates { get; set; } = new();
    public ScheduleItemSettingsRunFile SettingsRunFile { get; set; } = new();
    public DistrSettings DistrSettings { get; set; } = new();
    public JournalSettings JournalSettings { get; set; } = new();

    public bool IsRatesTypeSelected => ScheduleType == ScheduleItemTypeEnum.RatesRalvenor;
    public bool IsRunFileSelected => ScheduleType == ScheduleItemTypeEnum.Run;
    public bool IsSelectedProgramsSelected => ScheduleType == ScheduleItemTypeEnum.AutoRenewSelected;

    /// <summary>A deep copy with the same Id, so edits on it can be dropped or filled back.</summary>
    public ScheduleItem Clone()
    {
        // The JSON round trip copies every serialized property deeply. Id is JsonIgnore, so it is
        // set by hand.
        var copy = FromJson(ToJson());
        copy.Id = Id;
        return copy;
    }

    /// <summary>Copies every setting of other into this item, keeping this item's identity and Id.</summary>
    public void FillFrom(ScheduleItem other)
    {
        // other is cloned first, so this item never shares a nested object with it.
        var copy = other.Clone();
        Name = copy.Name;
        IsActive = copy.IsActive;
        ScheduleType = copy.ScheduleType;
        SchedulePeriod = copy.SchedulePeriod;
        SettingsPrograms = copy.SettingsPrograms;
        SettingsRates = copy.SettingsRates;
        SettingsRunFile = copy.SettingsRunFile;
        DistrSettings = copy.DistrSettings;
        JournalSettings = copy.JournalSettings;
    }

    internal string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    internal static ScheduleItem FromJson(string json) => JsonSerializer.Deserialize<ScheduleItem>(json, JsonOptions);
}
