namespace CService.Model.Enums;

/// <summary>Stored by name in run.status.</summary>
public enum RunStatusEnum
{
    Registered,
    Started,
    Running,
    Completed,
    Succeed,
    Failed,
    Cancelled,
    Stopped
}
