namespace CService.Model.Shared;

/// <summary>
/// The manual tasks of the Programs tab, and the kinds of scheduled task they can clash with
/// (TaskTypeRenew, TaskTypeRestore, TaskTypeDistr, TaskTypeDownload, TaskTypeSetup).
/// </summary>
public enum TaskTypeEnum
{
    TaskTypeRenew,
    TaskTypeDownloadRenew,
    TaskTypeCheckVersion,
    TaskTypeRepair,
    TaskTypeDownloadDistr,
    TaskTypeInstall,
    TaskTypeBuildDistr,
    TaskTypeService,
    TaskTypeRestore,
    TaskTypeDistr,
    TaskTypeDownload,
    TaskTypeSetup
}
