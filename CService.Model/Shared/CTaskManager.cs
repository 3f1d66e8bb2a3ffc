using CService.Model.DAL;

namespace CService.Model.Shared;

/// <summary>Tasks one process leaves for the other in the ctask table.</summary>
public static class CTaskManager
{
    private const string CheckRegTask = "CheckReg";

    /// <summary>Asks the desktop program to check the licence again, once the service has released it.</summary>
    public static void WriteCheckRegTask() => Db.Execute(CServiceCommonInfo.DatabaseDataSource,
        "insert into ctask (task, created) values ($task, $created)", ("$task", CheckRegTask), ("$created", DateTime.Now));

    /// <summary>Deletes the check-registration tasks; true when there were any.</summary>
    public static bool TakeCheckRegTasks() => Db.Execute(CServiceCommonInfo.DatabaseDataSource,
        "delete from ctask where task = $task", ("$task", CheckRegTask)) > 0;
}
