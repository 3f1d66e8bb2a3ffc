using CService.Model.Enums;
using CService.Model.RW;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule;
using CService.Model.Shared.Schedule.ScheduleItemSettings;

namespace CService.Model.DAL;

public static class CommonReader
{
    public static void RunSql(string sql) => Db.Execute(CServiceCommonInfo.DatabaseDataSource, sql);

    /// <summary>
    /// Unfinished runs (Registered, Started, Running) not skipped by the user whose programs job
    /// shares a program id and does that kind of task: renew is DoRenew or DoSaveRenew, restore is
    /// BeforeRenewCheckRepair, download and distr are DoSaveDistr. All and Installed jobs share every
    /// program; other task kinds never conflict. Each run holds its Id and schedule item only.
    /// </summary>
    public static IEnumerable<Run> ReadConflictRuns(IEnumerable<string> programIds, TaskTypeEnum taskType)
    {
        var ids = programIds.ToArray();
        var runs = new List<Run>();
        using var connection = Db.Open(CServiceCommonInfo.DatabaseDataSource);
        using var reader = connection.Command(
            "select s.id, s.name, s.settings, r.id" +
            " from run r join schedule s on s.id = r.scheduleid" +
            " where s.issystem = 0 and r.UserSkippedCheckYN <> 'Y' and r.status in ($registered, $started, $running)" +
            " order by r.id",
            ("$registered", nameof(RunStatusEnum.Registered)), ("$started", nameof(RunStatusEnum.Started)),
            ("$running", nameof(RunStatusEnum.Running))).ExecuteReader();
        while (reader.Read())
        {
            var item = ScheduleListReaderDb.ReadItem(reader);
            if (!SharesProgram(item, ids) || !DoesTask(item.SettingsPrograms, taskType)) continue;
            runs.Add(new Run { ScheduleItem = item, Id = reader.GetInt64(3) });
        }
        return runs;
    }

    private static bool SharesProgram(ScheduleItem item, string[] programIds) => item.ScheduleType switch
    {
        ScheduleItemTypeEnum.AutoRenewAll or ScheduleItemTypeEnum.AutoRenewInstalled => programIds.Length > 0,
        ScheduleItemTypeEnum.AutoRenewSelected => programIds.Any(id => item.SettingsPrograms.ProgramIds.Contains(id, StringComparer.OrdinalIgnoreCase)),
        _ => false
    };

    private static bool DoesTask(ScheduleItemSettingsPrograms settings, TaskTypeEnum taskType) => taskType switch
    {
        TaskTypeEnum.TaskTypeRenew => settings.DoRenew || settings.DoSaveRenew,
        TaskTypeEnum.TaskTypeRestore => settings.BeforeRenewCheckRepair,
        TaskTypeEnum.TaskTypeDownload or TaskTypeEnum.TaskTypeDistr => settings.DoSaveDistr,
        _ => false
    };
}
