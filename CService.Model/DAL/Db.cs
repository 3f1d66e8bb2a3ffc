/*
 * Opens a fresh SQLite connection for each call to the file named by a data source, builds
 * commands that bind named parameters from (name, value) pairs, and runs one-off statements. The
 * connections and commands it returns are opened here and must be disposed by the caller.
 */
using Microsoft.Data.Sqlite;

namespace CService.Model.DAL;

/// <summary>Connections to the shared database and commands with named parameters.</summary>
internal static class Db
{
    public static SqliteConnection Open(string dataSource)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dataSource }.ToString());
        connection.Open();
        return connection;
    }

    public static SqliteCommand Command(this SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // A null value is bound as DBNull.Value, so an unset value such as a missing comment or
        // end date is stored as SQL NULL.
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    public static int Execute(string dataSource, string sql, params (string Name, object Value)[] parameters)
    {
        // The connection is disposed when Execute returns, so no two Execute calls share a
        // transaction.
        using var connection = Open(dataSource);
        return connection.Command(sql, parameters).ExecuteNonQuery();
    }

    /// <summary>
    /// Lets optional text columns come back as null instead of being read with GetString.
    /// </summary>
    public static string GetStringOrNull(this SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
}
