/*
 * Add queues rows in memory, and Save writes them in one transaction, putting each row's new id
 * into its item. Read queries a date range on a fresh connection. With watchChanges, a
 * DatabaseChangeDetector reports commits to any table, and the highest journal id is compared with
 * the last id seen, so JournalChanged fires only for new journal rows. Save raises JournalChanged
 * for its own rows. Dispose releases the detector, which a container that does not watch never
 * has.
 */
using CService.Model.DAL;
using CService.Model.FileChangeDetectors;
using CService.Model.Shared;
using RalvenorSetup.Model.Shared.LogJournals;
using RalvenorSetup.Model.Shared.LogJournals.Containers;

namespace CService.Model.LogJournal;

/// <summary>
/// The journal table. Add buffers rows, Save writes them with this container's tag; a watching
/// container also raises JournalChanged when another connection has added rows.
/// </summary>
public class LogJournalContainerDb : ILogJournalContainerDb, IDisposable
{
    /// <summary>
    /// The buffer also serves as the lock for Add and for Save's snapshot.
    /// </summary>
    private readonly List<LogJournalItem> _buffer = new();
    private readonly string _tag;
    private readonly DatabaseChangeDetector _detector;
    /// <summary>
    /// The highest journal id known here; it stays zero in a container that does not watch until
    /// its first Save.
    /// </summary>
    private long _lastId;

    public LogJournalContainerDb(bool watchChanges, string tag = null)
    {
        _tag = tag;
        if (!watchChanges) return;
        // The last id is read before the detector starts, so rows already present are not reported
        // as new.
        _lastId = ReadLastId();
        _detector = new DatabaseChangeDetector(CServiceCommonInfo.DatabaseDataSource);
        _detector.DatabaseChanged += OnDatabaseChanged;
    }

    public event Action JournalChanged;

    public void Add(LogJournalItem item)
    {
        lock (_buffer) _buffer.Add(item);
    }

    public void Save()
    {
        LogJournalItem[] items;
        lock (_buffer)
        {
            // The buffer is emptied under the lock, so Add can go on while rows are written; items
            // added in the meantime wait for the next Save.
            items = _buffer.ToArray();
            _buffer.Clear();
        }
        // An empty buffer opens no connection and raises no event.
        if (items.Length == 0) return;
        using (var connection = Db.Open(CServiceCommonInfo.DatabaseDataSource))
        using (var transaction = connection.BeginTransaction())
        {
            foreach (var item in items)
            {
                // The container's tag overwrites any tag the item carried.
                item.Tag = _tag;
                var command = connection.Command(
                    "insert into journal (dated, programid, program, message, status, comment, tag)" +
                    " values ($dated, $programid, $program, $message, $status, $comment, $tag) returning id",
                    ("$dated", item.Dated), ("$programid", item.ProgramId), ("$program", item.Program), ("$message", item.Message),
                    ("$status", item.Status.ToString()), ("$comment", item.Comment), ("$tag", item.Tag));
                // Microsoft.Data.Sqlite requires each command to be enlisted while a transaction
                // is open on its connection.
                command.Transaction = transaction;
                item.Id = (long)command.ExecuteScalar();
            }
            // If any insert throws, the transaction is disposed without a commit, so none of the
            // batch's rows is kept, and the items taken from the buffer are not put back.
            transaction.Commit();
        }
        // Ids autoincrement in insert order, so the last item holds the batch's highest id, and
        // Math.Max keeps a higher id already seen. Since _lastId now covers these rows, a later
        // detector tick finds nothing new.
        _lastId = Math.Max(_lastId, items[^1].Id);
        JournalChanged?.Invoke();
    }

    /// <summary>Rows with from &lt;= Dated &lt; to (a null bound is open), in id order.</summary>
    public IEnumerable<LogJournalItem> Read(DateTime? from, DateTime? to)
    {
        var items = new List<LogJournalItem>();
        using var connection = Db.Open(CServiceCommonInfo.DatabaseDataSource);
        // A null bound is bound as NULL, which makes its '$x is null' test true and leaves that
        // side open.
        using var reader = connection.Command(
            "select id, dated, programid, program, message, status, comment, tag from journal" +
            " where ($from is null or dated >= $from) and ($to is null or dated < $to) order by id",
            ("$from", from), ("$to", to)).ExecuteReader();
        // Status is written by name in Save and parsed back by name; a name that is not in
        // LogJournalStatusEnum makes Enum.Parse throw.
        while (reader.Read())
            items.Add(new LogJournalItem
            {
                Id = reader.GetInt64(0),
                Dated = reader.GetDateTime(1),
                ProgramId = reader.GetStringOrNull(2),
                Program = reader.GetStringOrNull(3),
                Message = reader.GetStringOrNull(4),
                Status = Enum.Parse<LogJournalStatusEnum>(reader.GetString(5)),
                Comment = reader.GetStringOrNull(6),
                Tag = reader.GetStringOrNull(7)
            });
        return items;
    }

    public void Dispose() => _detector?.Dispose();

    private void OnDatabaseChanged()
    {
        // Every commit to any table reaches this handler; only a higher maximum id counts as new
        // journal rows.
        var lastId = ReadLastId();
        if (lastId <= _lastId) return;
        _lastId = lastId;
        JournalChanged?.Invoke();
    }

    private static long ReadLastId()
    {
        using var connection = Db.Open(CServiceCommonInfo.DatabaseDataSource);
        return (long)connection.Command("select coalesce(max(id), 0) from journal").ExecuteScalar();
    }
}
