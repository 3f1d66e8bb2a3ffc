/*
 * Reads schedule rows, each call on a fresh connection. ReadItems lists the user items, and
 * ReadItem, which other readers also use, rebuilds a single item from any row whose first three
 * columns are id, name and settings JSON.
 */
using CService.Model.DAL;
using CService.Model.Schedule;
using CService.Model.Shared.Schedule;
using Microsoft.Data.Sqlite;

namespace CService.Model.RW;

public class ScheduleListReaderDb
{
    private readonly string _dataSource;

    public ScheduleListReaderDb(string dataSource) => _dataSource = dataSource;

    /// <summary>The schedule without the system item, writing its changes through writer.</summary>
    public ScheduleList Read(ScheduleListWriterDb writer) => new(writer, ReadItems());

    internal List<ScheduleItem> ReadItems()
    {
        var items = new List<ScheduleItem>();
        using var connection = Db.Open(_dataSource);
        // issystem = 0 leaves out the system item; ordering by the autoincrement id gives
        // insertion order.
        using var reader = connection.Command("select id, name, settings from schedule where issystem = 0 order by id").ExecuteReader();
        while (reader.Read()) items.Add(ReadItem(reader));
        return items;
    }

    /// <summary>The item from the first three columns: id, name, settings.</summary>
    internal static ScheduleItem ReadItem(SqliteDataReader reader)
    {
        // Id and Name are set from their columns after the JSON is read, so the columns win over
        // any values stored in the JSON.
        var item = ScheduleItem.FromJson(reader.GetString(2));
        item.Id = reader.GetInt64(0);
        item.Name = reader.GetString(1);
        return item;
    }
}
