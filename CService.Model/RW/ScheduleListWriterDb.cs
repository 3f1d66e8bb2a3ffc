/*
 * Inserts, updates and deletes schedule rows, each on its own connection. The name goes into its
 * column and the whole item is serialized into settings.
 */
using CService.Model.DAL;
using CService.Model.Shared.Schedule;

namespace CService.Model.RW;

/// <summary>Writes schedule rows; the item's settings are kept as JSON.</summary>
public class ScheduleListWriterDb
{
    private readonly string _dataSource;

    public ScheduleListWriterDb(string dataSource) => _dataSource = dataSource;

    internal void Insert(ScheduleItem item)
    {
        using var connection = Db.Open(_dataSource);
        // The id the database assigns is stored back on the item, and Update and Delete later find
        // the row by it. Rows inserted here are always user items, with issystem 0.
        item.Id = (long)connection.Command("insert into schedule (name, issystem, settings) values ($name, 0, $settings) returning id",
            ("$name", item.Name), ("$settings", item.ToJson())).ExecuteScalar();
    }

    internal void Update(ScheduleItem item) => Db.Execute(_dataSource, "update schedule set name = $name, settings = $settings where id = $id",
        ("$name", item.Name), ("$settings", item.ToJson()), ("$id", item.Id));

    /// <summary>
    /// Only the schedule row is removed; run rows that refer to it stay.
    /// </summary>
    internal void Delete(ScheduleItem item) => Db.Execute(_dataSource, "delete from schedule where id = $id", ("$id", item.Id));
}
