using CService.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;

namespace CService.Model.Shared.Schedule.ScheduleItemSettings;

/// <summary>
/// Stored inside ScheduleItem's JSON, so renaming a property drops its stored value to the default.
/// </summary>
public class ScheduleItemSettingsPrograms
{
    public bool DoSaveRenew { get; set; }
    public string SaveRenewFolder { get; set; }
    public bool DoRenew { get; set; }
    public bool DoSaveDistr { get; set; }
    public bool BeforeRenewClosePrograms { get; set; }
    public bool BeforeRenewCheckRepair { get; set; }
    /// <summary>
    /// Starts non-null, so a new item never has a null source.
    /// </summary>
    public AutoRenewIniMemory SourceInfo { get; set; } = new();

    /// <summary>The programs of an AutoRenewSelected job.</summary>
    public string[] ProgramIds { get; set; } = [];
}

public class ScheduleItemSettingsRates
{
    public RatesValSourceEnum RatesValSource { get; set; }
    public bool DoSaveVal { get; set; }
    public bool DoSaveCRS { get; set; }
    public string RatesValDirectory { get; set; }
    public string RatesCRSDirectory { get; set; }

    /// <summary>
    /// A shallow copy is enough, as every member is an enum or a string.
    /// </summary>
    public ScheduleItemSettingsRates Clone() => (ScheduleItemSettingsRates)MemberwiseClone();
}

public class ScheduleItemSettingsRunFile
{
    public string FileName { get; set; }
    public string Parameters { get; set; }
}
