/*
 * Persists sync definitions and their per-item sync state in SQLite through Dapper. Definitions
 * are upserted by SyncId, and RecordRunOutcome writes their run outcomes separately. Items are
 * upserted in batches keyed by SyncId, DriveId and ItemId. Enums are stored as their names and
 * timestamps as round-trip strings. On read, the private row classes receive the raw text, and the
 * Project overloads turn it back into records, falling back to fixed defaults for values that do
 * not parse. Deleting a definition removes its items first.
 */
using System.Globalization;
using Dapper;
using FenneRia.Common.Models.Sync;

namespace FenneRia.Persistence.Data;

public sealed class SyncRepository : ISyncRepository
{
    private readonly DbConnectionFactory _db;

    public SyncRepository(DbConnectionFactory db)
    {
        _db = db;
    }

    public void SaveDefinition(SyncDefinitionRecord definition)
    {
        if (definition is null || string.IsNullOrWhiteSpace(definition.SyncId)) return;

        // On conflict only the configuration columns are updated. CreatedUtc, LastSyncUtc,
        // LastSyncStatus and LastError keep their values from the first insert, so re-saving a
        // definition does not reset them; RecordRunOutcome is the method that changes the last
        // three.
        _db.ExecuteWrite(conn => conn.Execute(
            """
            INSERT INTO SyncDefinitions
                (SyncId, SiteId, DriveId, ScopeFolderId, ScopePath, LocalPath, Direction, Enabled,
                 IntervalMinutes, CreatedUtc, LastSyncUtc, LastSyncStatus, LastError)
            VALUES
                (@SyncId, @SiteId, @DriveId, @ScopeFolderId, @ScopePath, @LocalPath, @Direction, @Enabled,
                 @IntervalMinutes, @CreatedUtc, @LastSyncUtc, @LastSyncStatus, @LastError)
            ON CONFLICT(SyncId) DO UPDATE SET
                SiteId = excluded.SiteId,
                DriveId = excluded.DriveId,
                ScopeFolderId = excluded.ScopeFolderId,
                ScopePath = excluded.ScopePath,
                LocalPath = excluded.LocalPath,
                Direction = excluded.Direction,
                Enabled = excluded.Enabled,
                IntervalMinutes = excluded.IntervalMinutes;
            """,
            new
            {
                definition.SyncId,
                definition.SiteId,
                definition.DriveId,
                definition.ScopeFolderId,
                definition.ScopePath,
                definition.LocalPath,
                Direction = definition.Direction.ToString(),
                Enabled = definition.Enabled ? 1 : 0,
                definition.IntervalMinutes,
                CreatedUtc = Format(definition.CreatedUtc),
                LastSyncUtc = FormatNullable(definition.LastSyncUtc),
                LastSyncStatus = definition.LastSyncStatus.ToString(),
                definition.LastError
            }));
    }

    public SyncDefinitionRecord? GetDefinition(string syncId)
    {
        if (string.IsNullOrWhiteSpace(syncId)) return null;

        using var conn = _db.Open();
        // QuerySingleOrDefault yields null when no row matches and throws if more than one does;
        // the upsert's conflict target on SyncId keeps it to one.
        DefinitionRow? row = conn.QuerySingleOrDefault<DefinitionRow>(
            "SELECT * FROM SyncDefinitions WHERE SyncId = @syncId;",
            new { syncId });
        return row is null ? null : Project(row);
    }

    public IReadOnlyList<SyncDefinitionRecord> GetDefinitions(bool enabledOnly = false)
    {
        using var conn = _db.Open();
        // Both variants order definitions by the CreatedUtc column as stored text.
        string sql = enabledOnly
            ? "SELECT * FROM SyncDefinitions WHERE Enabled = 1 ORDER BY CreatedUtc;"
            : "SELECT * FROM SyncDefinitions ORDER BY CreatedUtc;";
        IEnumerable<DefinitionRow> rows = conn.Query<DefinitionRow>(sql);
        return rows.Select(Project).ToList();
    }

    public void DeleteDefinition(string syncId)
    {
        if (string.IsNullOrWhiteSpace(syncId)) return;

        _db.ExecuteWrite(conn =>
        {
            // Remove the item records first, explicitly, rather than
            // relying on `ON DELETE CASCADE`.
            conn.Execute(
                "DELETE FROM SyncItems WHERE SyncId = @syncId;",
                new { syncId });
            conn.Execute(
                "DELETE FROM SyncDefinitions WHERE SyncId = @syncId;",
                new { syncId });
        });
    }

    /// <summary>
    /// Writes only the outcome columns and leaves the configuration untouched. An unknown syncId
    /// updates no row and raises nothing.
    /// </summary>
    public void RecordRunOutcome(
        string syncId,
        SyncRunStatus status,
        DateTimeOffset completedUtc,
        string? error)
    {
        if (string.IsNullOrWhiteSpace(syncId)) return;

        _db.ExecuteWrite(conn => conn.Execute(
            """
            UPDATE SyncDefinitions
               SET LastSyncUtc = @completed, LastSyncStatus = @status, LastError = @error
             WHERE SyncId = @syncId;
            """,
            new
            {
                syncId,
                completed = Format(completedUtc),
                status = status.ToString(),
                error
            }));
    }

    // ---------------- SyncItem ----------------

    public void UpsertItems(IReadOnlyList<SyncItemRecord> items)
    {
        // A null or empty batch returns before any write is opened.
        if (items is null || items.Count == 0) return;

        _db.ExecuteWrite(conn =>
        {
            // All upserts in the batch share one transaction, so if an exception occurs before
            // Commit, the disposed transaction discards the whole batch.
            using var tx = conn.BeginTransaction();
            // The conflict key is SyncId, DriveId and ItemId, so the same ItemId under two drives
            // gives two rows. Every other column is overwritten by the incoming item.
            foreach (SyncItemRecord item in items)
            {
                // ON CONFLICT upsert — single SQL round-trip per item,
                // no SELECT-then-INSERT race.
                conn.Execute(
                    """
                    INSERT INTO SyncItems
                        (SyncId, DriveId, ItemId, RelativePath, RemoteHash, LocalHash,
                         RemoteModifiedUtc, LocalModifiedUtc, SizeBytes, State, AttemptCount,
                         LastAttemptUtc, LastError)
                    VALUES
                        (@SyncId, @DriveId, @ItemId, @RelativePath, @RemoteHash, @LocalHash,
                         @RemoteModifiedUtc, @LocalModifiedUtc, @SizeBytes, @State, @AttemptCount,
                         @LastAttemptUtc, @LastError)
                    ON CONFLICT(SyncId, DriveId, ItemId) DO UPDATE SET
                        RelativePath = excluded.RelativePath,
                        RemoteHash = excluded.RemoteHash,
                        LocalHash = excluded.LocalHash,
                        RemoteModifiedUtc = excluded.RemoteModifiedUtc,
                        LocalModifiedUtc = excluded.LocalModifiedUtc,
                        SizeBytes = excluded.SizeBytes,
                        State = excluded.State,
                        AttemptCount = excluded.AttemptCount,
                        LastAttemptUtc = excluded.LastAttemptUtc,
                        LastError = excluded.LastError;
                    """,
                    new
                    {
                        item.SyncId, item.DriveId, item.ItemId,
                        item.RelativePath, item.RemoteHash, item.LocalHash,
                        RemoteModifiedUtc = FormatNullable(item.RemoteModifiedUtc),
                        LocalModifiedUtc = FormatNullable(item.LocalModifiedUtc),
                        item.SizeBytes,
                        State = item.State.ToString(),
                        item.AttemptCount,
                        LastAttemptUtc = FormatNullable(item.LastAttemptUtc),
                        item.LastError
                    },
                    tx);
            }
            tx.Commit();
        });
    }

    public IReadOnlyList<SyncItemRecord> GetItems(string syncId, SyncItemState? state = null)
    {
        // A blank syncId returns an empty array without touching the database.
        if (string.IsNullOrWhiteSpace(syncId)) return Array.Empty<SyncItemRecord>();

        using var conn = _db.Open();
        // The state filter compares against the enum name, which is how UpsertItems stores State.
        IEnumerable<ItemRow> rows = state.HasValue
            ? conn.Query<ItemRow>(
                "SELECT * FROM SyncItems WHERE SyncId = @syncId AND State = @state;",
                new { syncId, state = state.Value.ToString() })
            : conn.Query<ItemRow>(
                "SELECT * FROM SyncItems WHERE SyncId = @syncId;",
                new { syncId });
        return rows.Select(Project).ToList();
    }

    public SyncItemRecord? GetItem(string syncId, string driveId, string itemId)
    {
        // Only syncId and itemId are checked for blank; driveId is passed as given and must match
        // the stored value exactly.
        if (string.IsNullOrWhiteSpace(syncId) || string.IsNullOrWhiteSpace(itemId)) return null;

        using var conn = _db.Open();
        ItemRow? row = conn.QuerySingleOrDefault<ItemRow>(
            "SELECT * FROM SyncItems WHERE SyncId = @syncId AND DriveId = @driveId AND ItemId = @itemId;",
            new { syncId, driveId, itemId });
        return row is null ? null : Project(row);
    }

    public void RemoveItems(string syncId, IReadOnlyList<string> itemIds)
    {
        // A null or empty id list returns early. Dapper expands @itemIds into one parameter per id
        // for the IN clause.
        if (string.IsNullOrWhiteSpace(syncId) || itemIds is null || itemIds.Count == 0) return;

        // Matches on ItemId alone within the sync, so an id present under several drives is
        // removed from all of them.
        _db.ExecuteWrite(conn => conn.Execute(
            "DELETE FROM SyncItems WHERE SyncId = @syncId AND ItemId IN @itemIds;",
            new { syncId, itemIds }));
    }

    public IReadOnlyDictionary<SyncItemState, int> CountByState(string syncId)
    {
        // The dictionary is created first, so a blank syncId still returns an empty, non-null
        // result.
        var result = new Dictionary<SyncItemState, int>();
        if (string.IsNullOrWhiteSpace(syncId)) return result;

        using var conn = _db.Open();
        var rows = conn.Query<(string State, int Count)>(
            "SELECT State, COUNT(*) AS Count FROM SyncItems WHERE SyncId = @syncId GROUP BY State;",
            new { syncId });
        foreach ((string stateValue, int count) in rows)
        {
            // State text that does not parse is skipped, and states with no items get no key at
            // all, so a missing key means a count of zero.
            if (Enum.TryParse<SyncItemState>(stateValue, out var s)) result[s] = count;
        }
        return result;
    }

    // ---------------- Helpers ----------------

    private static SyncDefinitionRecord Project(DefinitionRow row) => new()
    {
        SyncId = row.SyncId,
        SiteId = row.SiteId ?? string.Empty,
        DriveId = row.DriveId,
        ScopeFolderId = row.ScopeFolderId,
        ScopePath = row.ScopePath ?? string.Empty,
        LocalPath = row.LocalPath,
        Direction = Parse(row.Direction, SyncDirection.Download),
        Enabled = row.Enabled != 0,
        IntervalMinutes = row.IntervalMinutes,
        CreatedUtc = ParseTimestamp(row.CreatedUtc) ?? DateTimeOffset.MinValue,
        LastSyncUtc = ParseTimestamp(row.LastSyncUtc),
        LastSyncStatus = Parse(row.LastSyncStatus, SyncRunStatus.Succeeded),
        LastError = row.LastError,
    };

    /// <summary>
    /// A missing RelativePath becomes empty, an unreadable State falls back to Synced, and
    /// timestamps that do not parse become null.
    /// </summary>
    private static SyncItemRecord Project(ItemRow row) => new()
    {
        SyncId = row.SyncId,
        DriveId = row.DriveId,
        ItemId = row.ItemId,
        RelativePath = row.RelativePath ?? string.Empty,
        RemoteHash = row.RemoteHash,
        LocalHash = row.LocalHash,
        RemoteModifiedUtc = ParseTimestamp(row.RemoteModifiedUtc),
        LocalModifiedUtc = ParseTimestamp(row.LocalModifiedUtc),
        SizeBytes = row.SizeBytes,
        State = Parse(row.State, SyncItemState.Synced),
        AttemptCount = row.AttemptCount,
        LastAttemptUtc = ParseTimestamp(row.LastAttemptUtc),
        LastError = row.LastError,
    };

    /// <summary>
    /// Enum.TryParse returns false for null or unknown text, which then yields the fallback; a null
    /// Direction, for example, maps to Download. Numeric text such as 7 also parses, even when no
    /// member has that value.
    /// </summary>
    private static T Parse<T>(string? stored, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(stored, out T value) ? value : fallback;

    /// <summary>
    /// Keeps the value's own offset instead of converting to UTC, so +02:00 is stored as +02:00.
    /// The "o" format writes full precision, so ParseTimestamp restores the same instant.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        value.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null timestamp is stored as SQL NULL rather than as text.
    /// </summary>
    private static string? FormatNullable(DateTimeOffset? value) =>
        value.HasValue ? Format(value.Value) : null;

    /// <summary>
    /// Null or unparseable text yields null, and RoundtripKind keeps the stored offset. For
    /// CreatedUtc, the caller turns that null into DateTimeOffset.MinValue.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(string? stored) =>
        DateTimeOffset.TryParse(stored, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var ts) ? ts : (DateTimeOffset?)null;

    /// <summary>
    /// Raw SyncDefinitions columns as Dapper maps them by name from SELECT *. Enabled is the stored
    /// 0/1 integer, and the enums and timestamps are still text.
    /// </summary>
    private sealed class DefinitionRow
    {
        public string SyncId { get; set; } = string.Empty;
        public string? SiteId { get; set; }
        public string DriveId { get; set; } = string.Empty;
        public string? ScopeFolderId { get; set; }
        public string? ScopePath { get; set; }
        public string LocalPath { get; set; } = string.Empty;
        public string? Direction { get; set; }
        public int Enabled { get; set; }
        public int IntervalMinutes { get; set; }
        public string? CreatedUtc { get; set; }
        public string? LastSyncUtc { get; set; }
        public string? LastSyncStatus { get; set; }
        public string? LastError { get; set; }
    }

    /// <summary>
    /// Raw SyncItems columns from SELECT *. State and the three timestamps stay as text until
    /// Project parses them.
    /// </summary>
    private sealed class ItemRow
    {
        public string SyncId { get; set; } = string.Empty;
        public string DriveId { get; set; } = string.Empty;
        public string ItemId { get; set; } = string.Empty;
        public string? RelativePath { get; set; }
        public string? RemoteHash { get; set; }
        public string? LocalHash { get; set; }
        public string? RemoteModifiedUtc { get; set; }
        public string? LocalModifiedUtc { get; set; }
        public long SizeBytes { get; set; }
        public string? State { get; set; }
        public int AttemptCount { get; set; }
        public string? LastAttemptUtc { get; set; }
        public string? LastError { get; set; }
    }
}
