using CService.Model.RW;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule;

namespace CService.Model.DAL;

public static class SystemScheduleLoader
{
    /// <summary>
    /// The persisted system item (type ExecuteApp) that runs started from the execution window
    /// belong to; it is written on first use and never read into the schedule list.
    /// </summary>
    public static ScheduleItem Load()
    {
        var item = new ScheduleItem { Name = "System", ScheduleType = ScheduleItemTypeEnum.ExecuteApp };
        using var connection = Db.Open(CServiceCommonInfo.DatabaseDataSource);
        connection.Command(
            "insert into schedule (name, issystem, settings) select $name, 1, $settings" +
            " where not exists (select 1 from schedule where issystem = 1)",
            ("$name", item.Name), ("$settings", item.ToJson())).ExecuteNonQuery();
        using var reader = connection.Command("select id, name, settings from schedule where issystem = 1").ExecuteReader();
        reader.Read();
        return ScheduleListReaderDb.ReadItem(reader);
    }
}
