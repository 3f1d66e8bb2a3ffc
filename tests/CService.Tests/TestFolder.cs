/*
 * Gives each test a unique temp directory and points the static
 * CServiceCommonInfo.DatabaseDataSource at a cservice.db inside it, then runs DatabaseHook.
 * Because that location is shared static state, the assembly attribute makes all tests run one at
 * a time. NewItem, Scalar and WaitFor are helpers used across the tests.
 */
using CService.Model;
using CService.Model.Shared;
using CService.Model.Shared.Schedule;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CService.Tests;

/// <summary>The test's own temp folder with a fresh database, which CServiceCommonInfo points at.</summary>
public sealed class TestFolder : IDisposable
{
    public TestFolder()
    {
        Directory.CreateDirectory(Path);
        CServiceCommonInfo.DatabaseDataSource = System.IO.Path.Combine(Path, "cservice.db");
        // Runs after the path is set, so the hook acts on this test's database.
        DatabaseHook.RunHook();
    }

    /// <summary>
    /// A new GUID per instance keeps each test's folder apart.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cservice-tests", Guid.NewGuid().ToString("N"));

    public string DataSource => CServiceCommonInfo.DatabaseDataSource;

    public static ScheduleItem NewItem(string name, params string[] programIds)
    {
        // An empty configuration gives the item default settings.
        var item = new ScheduleItem(new Settings(new ConfigurationBuilder().Build())) { Name = name };
        item.SettingsPrograms.ProgramIds = programIds;
        return item;
    }

    public object Scalar(string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + DataSource);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Polls every 100 ms for up to ten seconds and returns one last evaluation, so a condition
    /// that turns true at the deadline still passes.
    /// </summary>
    public static bool WaitFor(Func<bool> condition)
    {
        var until = DateTime.Now.AddSeconds(10);
        while (!condition() && DateTime.Now < until) Thread.Sleep(100);
        return condition();
    }

    public void Dispose()
    {
        // Clearing the pools closes pooled SQLite connections, which would otherwise keep the
        // database file open while the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Path, true);
    }
}
