namespace CService.Model.Shared.Enums;

/// <summary>
/// ExecuteApp is the system item that manual runs belong to; the edit dialog offers only the
/// members from AutoRenewSelected on, so the order is fixed.
/// </summary>
public enum ScheduleItemTypeEnum
{
    ExecuteApp,
    AutoRenewSelected,
    AutoRenewAll,
    AutoRenewInstalled,
    RatesRalvenor,
    Run
}

public enum SchedulePeriodType
{
    ScheduleTime,
    OnInterval
}

/// <summary>Ralvenor is the maker's server.</summary>
public enum RatesValSourceEnum
{
    Ralvenor,
    Local
}

/// <summary>The default value means the step has not started.</summary>
public enum ProgramItemExecutionStatus
{
    None,
    Run,
    Complete
}
