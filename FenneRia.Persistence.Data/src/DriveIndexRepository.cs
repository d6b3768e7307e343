/*
 * Keeps a SQLite cache of crawled drive items, together with per-scope crawl bookkeeping, and
 * answers cache reads from it. A crawl goes through BeginScopeIndex, then InsertItems batches with
 * SaveResumeToken checkpoints, then CompleteScopeIndex, which marks the scope complete and appends
 * a history row. Readers use IsScopeCovered or GetCoveringScope to decide whether a complete,
 * unexpired scope row covers a request, then read with QueryItems, QuerySearch or
 * QueryChildrenOfFolder. Item hierarchy is stored twice, as ParentId and as a ParentPath string
 * built as ParentPath + "/" + Name, and the invalidation and scope methods match subtrees on that
 * path prefix. Every change to the persistent tables goes through _db.ExecuteWrite, while reads
 * open their own connection and dispose it when done.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Dapper;
using FenneRia.Common.Models.Search;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using FenneRia.Models;
using FenneRia.Persistence.Utility;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Persists crawled drive items to SQLite. Thin orchestrator over
/// <see cref="DbConnectionFactory"/> — connection plumbing and the writer gate
/// live there.
/// </summary>
public class DriveIndexRepository : IDriveIndexRepository
{
    /// <summary>
    /// Source of connections, of Options.TtlMinutes, and of ExecuteWrite, which wraps every change
    /// this class makes to the persistent tables.
    /// </summary>
    private readonly DbConnectionFactory _db;
    private readonly ILogger<DriveIndexRepository> _logger;

    // Upper bound on the number of ids bound into a single IN (...) list; larger
    // sets are processed in chunks of this size.
    private const int SqliteInParamLimit = 500;

    /// <summary>DI constructor.</summary>
    public DriveIndexRepository(DbConnectionFactory db, ILogger<DriveIndexRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>Test convenience: an explicit connection string.</summary>
    internal DriveIndexRepository(string connectionString, ILogger<DriveIndexRepository> logger)
        : this(new DbConnectionFactory(connectionString, new NullLogger<DbConnectionFactory>()), logger) { }

    /// <summary>
    /// Read paths call this and dispose the connection with a using declaration, so no connection
    /// outlives a single method call except the enumeration in QueryItems.
    /// </summary>
    private SqliteConnection Open() => _db.Open();

    /// <summary>
    /// Creates or refreshes the IndexedScopes row for a crawl that is starting. The upsert never
    /// touches IsComplete, so a row that is already complete stays complete and keeps its
    /// ScopePath, IndexedAt and ItemCount while the new crawl runs; it therefore still counts as
    /// covering. An incomplete row instead gets the new path and timestamp and a zero count. Both
    /// variants clear ResumeToken and ResumeItemCount; they differ only in whether ResumeTimestamp
    /// is kept.
    /// </summary>
    public void BeginScopeIndex(string driveId, string scopeFolderId, string scopePath, bool resuming = false, bool preserveTimestamp = false)
    {
        // A resumed crawl must keep its existing ResumeToken and count, and the upsert below would
        // wipe them, so it is skipped entirely.
        if (resuming) return;
        _db.ExecuteWrite(conn =>
        {
            // preserveTimestamp: keep the existing ResumeTimestamp instead of clearing it.
            var sql = preserveTimestamp
                ? """
                INSERT INTO IndexedScopes (DriveId, ScopeFolderId, ScopePath, IndexedAt, ItemCount, IsComplete, ResumeToken, ResumeItemCount, ResumeTimestamp)
                VALUES (@DriveId, @ScopeFolderId, @ScopePath, @IndexedAt, 0, 0, NULL, 0, NULL)
                ON CONFLICT(DriveId, ScopeFolderId) DO UPDATE SET
                    ResumeToken = NULL,
                    ResumeItemCount = 0,
                    ResumeTimestamp = IndexedScopes.ResumeTimestamp,
                    ScopePath  = CASE WHEN IndexedScopes.IsComplete = 0 THEN excluded.ScopePath  ELSE IndexedScopes.ScopePath  END,
                    IndexedAt  = CASE WHEN IndexedScopes.IsComplete = 0 THEN excluded.IndexedAt  ELSE IndexedScopes.IndexedAt  END,
                    ItemCount  = CASE WHEN IndexedScopes.IsComplete = 0 THEN 0                   ELSE IndexedScopes.ItemCount  END
                """
                : """
                INSERT INTO IndexedScopes (DriveId, ScopeFolderId, ScopePath, IndexedAt, ItemCount, IsComplete, ResumeToken, ResumeItemCount, ResumeTimestamp)
                VALUES (@DriveId, @ScopeFolderId, @ScopePath, @IndexedAt, 0, 0, NULL, 0, NULL)
                ON CONFLICT(DriveId, ScopeFolderId) DO UPDATE SET
                    ResumeToken = NULL,
                    ResumeItemCount = 0,
                    ResumeTimestamp = NULL,
                    ScopePath  = CASE WHEN IndexedScopes.IsComplete = 0 THEN excluded.ScopePath  ELSE IndexedScopes.ScopePath  END,
                    IndexedAt  = CASE WHEN IndexedScopes.IsComplete = 0 THEN excluded.IndexedAt  ELSE IndexedScopes.IndexedAt  END,
                    ItemCount  = CASE WHEN IndexedScopes.IsComplete = 0 THEN 0                   ELSE IndexedScopes.ItemCount  END
                """;
            // IndexedAt is written as a round-trip "o" UTC string; the TTL checks and ORDER BY
            // clauses elsewhere compare these strings as text and rely on that fixed format.
            conn.Execute(sql,
                new { DriveId = driveId, ScopeFolderId = scopeFolderId, ScopePath = scopePath, IndexedAt = DateTime.UtcNow.ToString("o") });
        });
    }

    /// <summary>
    /// Upserts one page of crawled items inside a single transaction. Items with a blank Name are
    /// dropped first, so one bad row cannot fail the whole page.
    /// </summary>
    public void InsertItems(string driveId, IReadOnlyList<DriveItemInfo> batch)
    {
        // An empty page returns before any filtering, logging or tracing.
        if (batch.Count == 0) return;

        // Skip rows with no Name: a single item that came back without one must not
        // take the rest of its page with it.
        var items = batch.Where(i => !string.IsNullOrWhiteSpace(i.Name)).ToList();
        // The number skipped is the difference between the two counts: a page of 100 with 3
        // nameless items inserts 97 and logs 3.
        if (items.Count != batch.Count)
            _logger.LogWarning("Skipped {Count} cache row(s) with empty Name", batch.Count - items.Count);
        // Every item was nameless, so there is nothing to write and no transaction is opened.
        if (items.Count == 0) return;

        // StartActivity returns null when nothing listens on the source, which is why every tag
        // call uses ?.; the outer span encloses the inner one and both end when the block exits.
        using (var waitSpan = CacheDiagnostics.CacheActivitySource.StartActivity("cache.lock_acquire", ActivityKind.Internal))
        {
            waitSpan?.SetTag("db.system", "sqlite");
            waitSpan?.SetTag("cache.lock_type", "write");
            waitSpan?.SetTag("cache.lock_result", "acquired");

            // The inner span carries the batch size after filtering, not the size the caller
            // passed in.
            using var holdSpan = CacheDiagnostics.CacheActivitySource.StartActivity("cache.insert_items", ActivityKind.Internal);
            holdSpan?.SetTag("db.system", "sqlite");
            holdSpan?.SetTag("cache.batch_size", items.Count);

        // The whole batch is one transaction, so if any row fails, none of the page is kept.
        _db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();
            // Dapper runs this statement once per element of the projected sequence. INSERT OR
            // REPLACE lets a re-crawled item overwrite its earlier row. An item without its own
            // DriveId takes the method's driveId, dates become "o" strings or NULL, and IsFolder
            // is stored as 0 or 1.
            conn.Execute("""
                INSERT OR REPLACE INTO DriveItems
                    (Id, DriveId, Name, Size, LastModified, LastModifiedBy, CreatedDateTime, CreatedBy,
                     IsFolder, ChildCount, MimeType, WebUrl, ParentPath, ParentId, QuickXorHash, SpUniqueId)
                VALUES
                    (@Id, @DriveId, @Name, @Size, @LastModified, @LastModifiedBy, @CreatedDateTime, @CreatedBy,
                     @IsFolder, @ChildCount, @MimeType, @WebUrl, @ParentPath, @ParentId, @QuickXorHash, @SpUniqueId)
                """, items.Select(item => new
            {
                item.Id,
                DriveId = string.IsNullOrEmpty(item.DriveId) ? driveId : item.DriveId,
                item.Name, item.Size,
                LastModified = item.LastModified?.ToString("o"),
                item.LastModifiedBy,
                CreatedDateTime = item.CreatedDateTime?.ToString("o"),
                item.CreatedBy,
                IsFolder = item.IsFolder ? 1 : 0,
                item.ChildCount, item.MimeType, item.WebUrl, item.ParentPath, item.ParentId, item.QuickXorHash,
                item.SpUniqueId
            }), transaction: tx);
            // Only committing here makes the rows visible; an exception before this line disposes
            // the transaction without committing.
            tx.Commit();
        });
        }
    }

    /// <summary>
    /// Brings a folder's cached children in line with a fresh listing: it upserts the listed
    /// children, then deletes cached children of the same folder whose Id is not in the listing,
    /// all in one transaction. Returns the number of ids deleted. For example, cached A, B, C and
    /// fresh A, C, D writes A, C and D, deletes B and returns 1. An empty fresh list deletes every
    /// cached child of the folder.
    /// </summary>
    public int ReconcileFolderChildren(string driveId, string parentId, IReadOnlyList<DriveItemInfo> freshItems)
    {
        // Nameless items are neither written nor placed in the keep set, so a cached row whose
        // fresh copy came back without a Name is deleted below.
        var fresh = freshItems.Where(i => !string.IsNullOrWhiteSpace(i.Name)).ToList();
        // Assigned inside the write lambda and read after it returns, for the debug log and the
        // return value.
        var deleted = 0;
        _db.ExecuteWrite(conn =>
        {
            // The upsert, the lookup of cached children and the deletes commit together, so the
            // folder never ends up half reconciled.
            using var tx = conn.BeginTransaction();

            // Upsert every child the Graph returned. Same INSERT OR REPLACE as InsertItems,
            // inside this transaction rather than opening its own.
            if (fresh.Count > 0)
            {
                // Uses the same column mapping as InsertItems, including the DriveId fallback and
                // the "o" date strings, so reconciled rows look exactly like crawled ones.
                conn.Execute("""
                    INSERT OR REPLACE INTO DriveItems
                        (Id, DriveId, Name, Size, LastModified, LastModifiedBy, CreatedDateTime, CreatedBy,
                         IsFolder, ChildCount, MimeType, WebUrl, ParentPath, ParentId, QuickXorHash, SpUniqueId)
                    VALUES
                        (@Id, @DriveId, @Name, @Size, @LastModified, @LastModifiedBy, @CreatedDateTime, @CreatedBy,
                         @IsFolder, @ChildCount, @MimeType, @WebUrl, @ParentPath, @ParentId, @QuickXorHash, @SpUniqueId)
                    """, fresh.Select(item => new
                {
                    item.Id,
                    DriveId = string.IsNullOrEmpty(item.DriveId) ? driveId : item.DriveId,
                    item.Name, item.Size,
                    LastModified = item.LastModified?.ToString("o"),
                    item.LastModifiedBy,
                    CreatedDateTime = item.CreatedDateTime?.ToString("o"),
                    item.CreatedBy,
                    IsFolder = item.IsFolder ? 1 : 0,
                    item.ChildCount, item.MimeType, item.WebUrl, item.ParentPath, item.ParentId, item.QuickXorHash,
                    item.SpUniqueId
                }), transaction: tx);
            }

            // Delete cached children of this folder that the Graph no longer returned.
            // Root (parentId "root" or empty) matches the top-level shape
            // ParentPath == '' AND ParentId != ''; every other folder matches
            // ParentId == folder's Id exactly.
            List<string> cachedIds;
            // Treats a null or empty parentId the same as the literal "root".
            if (string.IsNullOrEmpty(parentId) || parentId == "root")
            {
                // Top-level items are found by shape rather than by id: an empty ParentPath with a
                // non-empty ParentId. The ParentId test leaves out rows that have no parent id,
                // such as the drive's root folder row.
                cachedIds = conn.Query<string>(
                    "SELECT Id FROM DriveItems WHERE DriveId = @DriveId AND ParentPath = '' AND ParentId != ''",
                    new { DriveId = driveId }, transaction: tx).ToList();
            }
            else
            {
                // A non-root folder matches on ParentId alone, so cached children are found even
                // if their ParentPath no longer matches the folder's current path.
                cachedIds = conn.Query<string>(
                    "SELECT Id FROM DriveItems WHERE DriveId = @DriveId AND ParentId = @ParentId",
                    new { DriveId = driveId, ParentId = parentId }, transaction: tx).ToList();
            }

            // The set of fresh ids is the keep list; a cached id found in it survives, and every
            // other cached id is scheduled for deletion.
            var keep = new HashSet<string>(fresh.Select(i => i.Id));
            // The list is built before any delete runs, and its Count is what the method reports.
            var toDelete = cachedIds.Where(id => !keep.Contains(id)).ToList();

            // Deletes run in chunks of SqliteInParamLimit ids: 1200 ids become three statements of
            // 500, 500 and 200 parameters.
            foreach (var chunk in toDelete.Chunk(SqliteInParamLimit))
            {
                // Each chunk has its own DynamicParameters, so parameter names start again at @id0
                // and never run past @id499.
                var paramNames = chunk.Select((_, i) => $"@id{i}").ToArray();
                var sql = $"DELETE FROM DriveItems WHERE DriveId = @DriveId AND Id IN ({string.Join(',', paramNames)})";
                var param = new DynamicParameters();
                param.Add("DriveId", driveId);
                for (var i = 0; i < chunk.Length; i++) param.Add($"id{i}", chunk[i]);
                conn.Execute(sql, param, transaction: tx);
            }

            // This is the number of ids sent to DELETE, which is also the number of cached rows
            // matched under this DriveId.
            deleted = toDelete.Count;
            tx.Commit();
        });
        // Logs only when something was removed, and the message carries no identifiers.
        if (deleted > 0) _logger.LogDebug("Reconcile removed {Count} orphan row(s) from a folder", deleted);
        return deleted;
    }

    /// <summary>
    /// Marks a scope complete with its final count and clears its resume state, then appends a
    /// snapshot of the row, including the current DeltaToken, to IndexedScopesHistory. When no
    /// scope row exists, the UPDATE changes nothing and the INSERT ... SELECT selects nothing, so
    /// no history row is added either.
    /// </summary>
    public void CompleteScopeIndex(string driveId, string scopeFolderId, int itemCount)
    {
        _db.ExecuteWrite(conn =>
        {
            // One timestamp is shared by both statements, so the history row carries exactly the
            // IndexedAt the scope row now has.
            var indexedAt = DateTime.UtcNow.ToString("o");
            conn.Execute("""
                UPDATE IndexedScopes SET IsComplete = 1, ItemCount = @ItemCount, IndexedAt = @IndexedAt,
                    ResumeToken = NULL, ResumeItemCount = 0, ResumeTimestamp = NULL
                WHERE DriveId = @DriveId AND ScopeFolderId = @ScopeFolderId
                """, new { DriveId = driveId, ScopeFolderId = scopeFolderId, ItemCount = itemCount, IndexedAt = indexedAt });

            // Runs after the UPDATE, so the ScopePath it copies is the value left on the completed
            // row.
            conn.Execute("""
                INSERT INTO IndexedScopesHistory (DriveId, ScopeFolderId, IndexedAt, ItemCount, ScopePath, DeltaTokenSnapshot)
                SELECT @DriveId, @ScopeFolderId, @IndexedAt, @ItemCount, ScopePath, DeltaToken
                FROM IndexedScopes
                WHERE DriveId = @DriveId AND ScopeFolderId = @ScopeFolderId
                """, new { DriveId = driveId, ScopeFolderId = scopeFolderId, ItemCount = itemCount, IndexedAt = indexedAt });
        });
        _logger.LogDebug("Scope index complete: {Count} items", itemCount);
    }

    /// <summary>
    /// Returns the newest entries first, at most limit rows (50 by default); the text ordering is
    /// chronological because IndexedAt is an "o" string.
    /// </summary>
    public List<IndexedScopeHistoryRow> GetIndexedScopeHistory(string driveId, string scopeFolderId, int limit = 50)
    {
        using var conn = Open();
        return conn.Query<IndexedScopeHistoryRow>("""
            SELECT DriveId, ScopeFolderId, IndexedAt, ItemCount, ScopePath, DeltaTokenSnapshot, CreatedAt
            FROM IndexedScopesHistory
            WHERE DriveId = @DriveId AND ScopeFolderId = @ScopeFolderId
            ORDER BY IndexedAt DESC LIMIT @Limit
            """, new { DriveId = driveId, ScopeFolderId = scopeFolderId, Limit = limit }).ToList();
    }

    /// <summary>
    /// Deletes history rows older than retentionDays, but always keeps the newest row of each
    /// DriveId and ScopeFolderId pair, so a scope last indexed two years ago still has one entry.
    /// Returns the number of rows deleted.
    /// </summary>
    public int PurgeOldIndexedScopesHistory(int retentionDays = 365)
    {
        // The cutoff is formatted the same way as IndexedAt, so the < comparison in SQL is a plain
        // text comparison.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays).ToString("o");
        return _db.ExecuteWrite(conn => conn.Execute("""
            DELETE FROM IndexedScopesHistory
            WHERE IndexedAt < @Cutoff
              AND (DriveId, ScopeFolderId, IndexedAt) NOT IN (
                  SELECT DriveId, ScopeFolderId, MAX(IndexedAt)
                  FROM IndexedScopesHistory
                  GROUP BY DriveId, ScopeFolderId
              );
            """, new { Cutoff = cutoff }));
    }

    /// <summary>
    /// Only the root scope carries the delta token, and only once it is complete; a missing or
    /// unfinished root row yields null.
    /// </summary>
    public string? GetDeltaToken(string driveId)
    {
        using var conn = Open();
        return conn.ExecuteScalar<string>(
            "SELECT DeltaToken FROM IndexedScopes WHERE DriveId = @DriveId AND ScopeFolderId = 'root' AND IsComplete = 1",
            new { DriveId = driveId });
    }

    /// <summary>
    /// Changes only an existing root row and never creates one, so it has an effect only after
    /// BeginScopeIndex has written the root scope.
    /// </summary>
    public void SaveDeltaToken(string driveId, string deltaToken)
    {
        _db.ExecuteWrite(conn =>
            conn.Execute("UPDATE IndexedScopes SET DeltaToken = @DeltaToken WHERE DriveId = @DriveId AND ScopeFolderId = 'root'",
                new { DriveId = driveId, DeltaToken = deltaToken }));
    }

    /// <summary>
    /// Checkpoints a crawl in progress on an existing scope row. Passing a null resumeTimestamp
    /// keeps the stored one through COALESCE rather than clearing it.
    /// </summary>
    public void SaveResumeToken(string driveId, string scopeFolderId, string resumeToken, int itemCount, DateTime? resumeTimestamp = null)
    {
        _db.ExecuteWrite(conn => conn.Execute(
            "UPDATE IndexedScopes SET ResumeToken = @ResumeToken, ResumeItemCount = @ItemCount, ResumeTimestamp = COALESCE(@ResumeTimestamp, ResumeTimestamp) WHERE DriveId = @DriveId AND ScopeFolderId = @ScopeFolderId",
            new { DriveId = driveId, ScopeFolderId = scopeFolderId, ResumeToken = resumeToken, ItemCount = itemCount,
                ResumeTimestamp = resumeTimestamp?.ToString("o") }));
    }

    /// <summary>
    /// Resets all three resume columns, which makes GetResumeState return null for this scope
    /// afterwards.
    /// </summary>
    public void ClearResumeState(string driveId, string scopeFolderId)
    {
        _db.ExecuteWrite(conn => conn.Execute(
            "UPDATE IndexedScopes SET ResumeToken = NULL, ResumeItemCount = 0, ResumeTimestamp = NULL WHERE DriveId = @DriveId AND ScopeFolderId = @ScopeFolderId",
            new { DriveId = driveId, ScopeFolderId = scopeFolderId }));
    }

    /// <summary>
    /// Returns null when the scope has no row or its ResumeToken is NULL; otherwise it returns the
    /// token, the count and the parsed timestamp.
    /// </summary>
    public (string ResumeToken, int ItemCount, DateTime? ResumeTimestamp)? GetResumeState(string driveId, string scopeFolderId)
    {
        using var conn = Open();
        // When no row matches, QueryFirstOrDefault returns a default tuple with a null
        // ResumeToken, and the check below treats that as no resume state.
        var row = conn.QueryFirstOrDefault<(string? ResumeToken, int ResumeItemCount, string? ResumeTimestamp)>(
            "SELECT ResumeToken, ResumeItemCount, ResumeTimestamp FROM IndexedScopes WHERE DriveId = @DriveId AND ScopeFolderId = @ScopeFolderId AND ResumeToken IS NOT NULL",
            new { DriveId = driveId, ScopeFolderId = scopeFolderId });
        if (row.ResumeToken == null) return null;
        // RoundtripKind keeps the Kind encoded in the stored "o" string, so a value written from
        // UTC comes back as UTC.
        var timestamp = row.ResumeTimestamp != null ? DateTime.Parse(row.ResumeTimestamp, null, DateTimeStyles.RoundtripKind) : (DateTime?)null;
        return (row.ResumeToken, row.ResumeItemCount, timestamp);
    }

    /// <summary>
    /// Lists the direct subfolders of a path by exact ParentPath equality; deeper descendants and
    /// files are not included.
    /// </summary>
    public List<(string Id, string Name)> GetCachedSubfolders(string driveId, string parentPath)
    {
        using var conn = Open();
        return conn.Query<(string Id, string Name)>(
            "SELECT Id, Name FROM DriveItems WHERE DriveId = @DriveId AND ParentPath = @ParentPath AND IsFolder = 1",
            new { DriveId = driveId, ParentPath = parentPath }).ToList();
    }

    /// <summary>
    /// EXISTS yields 1 or 0, so the comparison turns it into a bool without counting rows.
    /// </summary>
    public bool HasCachedChildren(string driveId, string parentPath)
    {
        using var conn = Open();
        return conn.ExecuteScalar<int>(
            "SELECT EXISTS(SELECT 1 FROM DriveItems WHERE DriveId = @DriveId AND ParentPath = @ParentPath)",
            new { DriveId = driveId, ParentPath = parentPath }) == 1;
    }

    /// <summary>
    /// Deletes exactly the listed ids, in chunks, inside one transaction. Unlike RemoveItems, it
    /// leaves descendants of deleted folders in place.
    /// </summary>
    public void DeleteItemsByIds(string driveId, IReadOnlyList<string> itemIds)
    {
        // An empty list returns before any write is attempted and before anything is logged.
        if (itemIds.Count == 0) return;
        _db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();
            foreach (var chunk in itemIds.Chunk(SqliteInParamLimit))
            {
                var paramNames = chunk.Select((_, i) => $"@id{i}").ToArray();
                var sql = $"DELETE FROM DriveItems WHERE DriveId = @DriveId AND Id IN ({string.Join(',', paramNames)})";
                var param = new DynamicParameters();
                param.Add("DriveId", driveId);
                for (int i = 0; i < chunk.Length; i++) param.Add($"id{i}", chunk[i]);
                conn.Execute(sql, param, transaction: tx);
            }
            tx.Commit();
        });
        // Logs the number of ids requested, which can be larger than the number of rows that
        // actually existed.
        _logger.LogInformation("Delta removed {Count} items from cache", itemIds.Count);
    }

    /// <summary>
    /// Adds up the Size of the cached rows among the given ids, one query per chunk of
    /// SqliteInParamLimit. Ids with no cached row add nothing.
    /// </summary>
    public long SumSizesByIds(string driveId, IReadOnlyList<string> itemIds)
    {
        // An empty list returns 0 without opening a connection.
        if (itemIds.Count == 0) return 0;
        using var conn = Open();
        long total = 0;
        foreach (var chunk in itemIds.Chunk(SqliteInParamLimit))
        {
            var paramNames = chunk.Select((_, i) => $"@id{i}").ToArray();
            var sql = $"SELECT COALESCE(SUM(Size), 0) FROM DriveItems WHERE DriveId = @DriveId AND Id IN ({string.Join(',', paramNames)})";
            var param = new DynamicParameters();
            param.Add("DriveId", driveId);
            for (int i = 0; i < chunk.Length; i++) param.Add($"id{i}", chunk[i]);
            // COALESCE turns a chunk with no matching rows into 0 instead of NULL, so the running
            // total always receives a number.
            total += conn.ExecuteScalar<long>(sql, param);
        }
        return total;
    }

    /// <summary>
    /// Decides whether cached data is fresh enough for a scope, trying three checks in turn: a
    /// complete root row younger than the TTL, then a complete row for this exact scope younger
    /// than the TTL, then any complete, unexpired non-root scope whose path equals scopePath or is
    /// a parent of it. With a TTL of 60, a root crawl finished 30 minutes ago answers true at once;
    /// a complete "Docs" scope covers "Docs/a/b" but not "Docsx".
    /// </summary>
    public bool IsScopeCovered(string driveId, string scopeFolderId, string? scopePath, int? ttlMinutes = null)
    {
        // An explicit ttlMinutes overrides the configured default for this single call.
        var ttl = ttlMinutes ?? _db.Options.TtlMinutes;

        using var conn = Open();

        // Check root-level completion (strongest signal: root crawl covers everything, decays via TTL)
        var rootRow = conn.QueryFirstOrDefault<(string? IndexedAt, int IsComplete)?>(
            "SELECT IndexedAt, IsComplete FROM IndexedScopes WHERE DriveId = @DriveId AND ScopeFolderId = 'root'",
            new { DriveId = driveId });
        // Only a complete root row with a timestamp counts; an incomplete root crawl falls through
        // to the narrower checks.
        if (rootRow.HasValue && rootRow.Value.IsComplete == 1 && rootRow.Value.IndexedAt != null)
        {
            var age = DateTime.UtcNow - DateTime.Parse(rootRow.Value.IndexedAt, null, DateTimeStyles.RoundtripKind);
            if (age.TotalMinutes < ttl) return true;
        }

        // The root scope can only be covered by its own row, which the first check already
        // rejected.
        if (scopeFolderId == "root") return false;

        // Scope-specific row (this exact prefix was crawled)
        var scopeRow = conn.QueryFirstOrDefault<(string? IndexedAt, int IsComplete)?>(
            "SELECT IndexedAt, IsComplete FROM IndexedScopes WHERE DriveId = @DriveId AND ScopeFolderId = @ScopeFolderId",
            new { DriveId = driveId, ScopeFolderId = scopeFolderId });
        if (scopeRow.HasValue && scopeRow.Value.IsComplete == 1 && scopeRow.Value.IndexedAt != null)
        {
            var age = DateTime.UtcNow - DateTime.Parse(scopeRow.Value.IndexedAt, null, DateTimeStyles.RoundtripKind);
            if (age.TotalMinutes < ttl) return true;
        }

        // ParentPath prefix match: a parent scope covers its descendants
        if (scopePath != null)
        {
            // The prefix pass filters on age in SQL by comparing "o" strings, rather than parsing
            // each row the way the two checks above do.
            var cutoff = DateTime.UtcNow.AddMinutes(-ttl).ToString("o");
            var rows = conn.Query<(string ScopePath, string IndexedAt)>(
                "SELECT ScopePath, IndexedAt FROM IndexedScopes WHERE DriveId = @DriveId AND IsComplete = 1 AND ScopeFolderId != 'root' AND IndexedAt >= @Cutoff",
                new { DriveId = driveId, Cutoff = cutoff }).ToList();

            foreach (var row in rows)
            {
                // A row with no path cannot stand as a parent of anything.
                if (string.IsNullOrEmpty(row.ScopePath)) continue;
                // Adding "/" makes the prefix stop at a folder boundary, so "Docs" matches "Docs"
                // and "Docs/x" but not "Docsx".
                if (scopePath == row.ScopePath || scopePath.StartsWith(row.ScopePath + "/"))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the scope row that covers a request, with the same precedence as IsScopeCovered: a
    /// root row first, then the exact scope, then a parent path. The TTL filter is applied in SQL
    /// to every candidate, and the TTL is always the configured one.
    /// </summary>
    public DriveIndexInfo? GetCoveringScope(string driveId, string scopeFolderId, string? scopePath)
    {
        using var conn = Open();
        // Both sides are UTC round-trip ("o") strings, so the text comparison is chronological.
        var cutoff = DateTime.UtcNow.AddMinutes(-_db.Options.TtlMinutes).ToString("o");
        // All complete, unexpired scopes of the drive are loaded once, and the three precedence
        // checks below are made in memory.
        var complete = conn.Query<DriveIndexInfo>(
            "SELECT DriveId, ScopeFolderId, ScopePath, IndexedAt, ItemCount, IsComplete FROM IndexedScopes WHERE DriveId = @DriveId AND IsComplete = 1 AND IndexedAt >= @Cutoff",
            new { DriveId = driveId, Cutoff = cutoff }).ToList();
        // Each ?? falls through to the next rule only when the one before it found nothing, so a
        // fresh root row always wins.
        return complete.FirstOrDefault(s => s.ScopeFolderId == "root")
            ?? complete.FirstOrDefault(s => s.ScopeFolderId == scopeFolderId)
            ?? complete.FirstOrDefault(s => scopePath != null && !string.IsNullOrEmpty(s.ScopePath)
                && (scopePath == s.ScopePath || scopePath.StartsWith(s.ScopePath + "/")));
    }

    /// <summary>
    /// Sums ItemCount over complete scopes, so a drive with both a complete root scope and a
    /// complete subfolder scope counts the subfolder's items twice.
    /// </summary>
    public int GetIndexedItemCount(string driveId)
    {
        using var conn = Open();
        return conn.ExecuteScalar<int>(
            "SELECT COALESCE(SUM(ItemCount), 0) FROM IndexedScopes WHERE DriveId = @DriveId AND IsComplete = 1",
            new { DriveId = driveId });
    }

    /// <summary>
    /// Renames only this row; rows of other items keep the ParentPath they already have.
    /// </summary>
    public void UpdateItemName(string driveId, string itemId, string newName)
    {
        _db.ExecuteWrite(conn =>
            conn.Execute("UPDATE DriveItems SET Name = @NewName WHERE DriveId = @DriveId AND Id = @ItemId",
                new { DriveId = driveId, ItemId = itemId, NewName = newName }));
    }

    /// <summary>
    /// Removes the listed items together with everything beneath any of them that is a folder. For
    /// each chunk it first reads which ids are folders and their Name and ParentPath, deletes every
    /// row whose ParentPath is at or under each folder's path, and then deletes the listed ids
    /// themselves. The folder rows must be read before they are deleted, because their path is
    /// derived from them.
    /// </summary>
    public void RemoveItems(string driveId, IReadOnlyList<string> itemIds)
    {
        if (itemIds.Count == 0) return;
        _db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();
            foreach (var chunk in itemIds.Chunk(SqliteInParamLimit))
            {
                var paramNames = chunk.Select((_, i) => $"@id{i}").ToArray();
                // The same IN list and the same parameter set (paramsQ) serve both the folder
                // lookup and the final delete of the listed ids.
                var inList = string.Join(',', paramNames);

                var paramsQ = new DynamicParameters();
                paramsQ.Add("DriveId", driveId);
                for (int i = 0; i < chunk.Length; i++) paramsQ.Add($"id{i}", chunk[i]);

                var folders = conn.Query<(string Name, string ParentPath)>(
                    $"SELECT Name, ParentPath FROM DriveItems WHERE DriveId = @DriveId AND Id IN ({inList}) AND IsFolder = 1",
                    paramsQ, transaction: tx).ToList();

                if (folders.Count > 0)
                {
                    var paramsDel = new DynamicParameters();
                    paramsDel.Add("DriveId", driveId);
                    var conditions = new List<string>();
                    for (int i = 0; i < folders.Count; i++)
                    {
                        var folder = folders[i];
                        // Rebuilds the path the way the crawler writes children: a folder "Docs"
                        // with ParentPath "Team" gives "Team/Docs", and a top-level folder gives
                        // just its Name.
                        var path = string.IsNullOrEmpty(folder.ParentPath)
                            ? folder.Name
                            : $"{folder.ParentPath}/{folder.Name}";
                        paramsDel.Add($"fp{i}", path);
                        // The path is escaped before "/%" is added, so % or _ in a folder name
                        // match literally under ESCAPE '\' instead of acting as wildcards.
                        paramsDel.Add($"fpp{i}", SqlHelpers.EscapeLikePattern(path) + "/%");
                        // The equality test catches direct children and the LIKE test catches
                        // deeper ones; all folders in the chunk are OR-ed into one DELETE.
                        conditions.Add($"(ParentPath = @fp{i} OR ParentPath LIKE @fpp{i} ESCAPE '\\')");
                    }
                    conn.Execute(
                        $"DELETE FROM DriveItems WHERE DriveId = @DriveId AND ({string.Join(" OR ", conditions)})",
                        paramsDel, transaction: tx);
                }

                conn.Execute(
                    $"DELETE FROM DriveItems WHERE DriveId = @DriveId AND Id IN ({inList})",
                    paramsQ, transaction: tx);
            }
            // Descendant deletes and id deletes for all chunks commit together.
            tx.Commit();
        });
        // Like DeleteItemsByIds, this logs the requested count; the descendants removed are not
        // counted.
        _logger.LogInformation("Removed {Count} items (+ descendants) from index", itemIds.Count);
    }

    /// <summary>
    /// Drop every cached item whose path is under <paramref name="folderId"/>'s resolved path
    /// (the folder itself plus everything beneath it), and prune any covering/remembered
    /// scope at or beneath that path. The crawler inserts children with
    /// ParentPath = parent.ParentPath + "/" + parent.Name, so this derives the folder's
    /// path from its row and matches on that prefix. Returns rows deleted.
    /// </summary>
    public int InvalidateFolder(string driveId, string folderId)
    {
        return _db.ExecuteWrite(conn =>
        {
            // Reading the folder, the deletes and the scope pruning share one transaction, so the
            // path used for matching cannot change between the steps.
            using var tx = conn.BeginTransaction();

            // Resolve the folder's path the same way the crawler wrote it.
            var folder = conn.QueryFirstOrDefault<(string Name, string ParentPath)?>(
                "SELECT Name, ParentPath FROM DriveItems WHERE DriveId = @DriveId AND Id = @Id",
                new { DriveId = driveId, Id = folderId }, transaction: tx);
            // For an id not in the cache, the empty transaction is committed, 0 is returned, and
            // IndexedScopes is left untouched.
            if (folder == null)
            {
                tx.Commit();
                return 0;
            }
            // A top-level folder has an empty ParentPath, so its path is just its Name, without a
            // leading slash.
            var path = string.IsNullOrEmpty(folder.Value.ParentPath)
                ? folder.Value.Name
                : $"{folder.Value.ParentPath}/{folder.Value.Name}";
            // The LIKE pattern is the escaped path plus "/%", for example "Team/Docs/%", which
            // matches grandchildren and deeper but not a sibling such as "Team/Docs2".
            var prefix = SqlHelpers.EscapeLikePattern(path) + "/%";

            // Everything beneath the folder sits with ParentPath = path or under it,
            // plus the folder's own row (ParentPath points at its parent, not itself).
            var rows = conn.Execute(
                "DELETE FROM DriveItems WHERE DriveId = @DriveId AND (ParentPath = @FolderPath OR ParentPath LIKE @FolderPrefix ESCAPE '\\')",
                new { DriveId = driveId, FolderPath = path, FolderPrefix = prefix }, transaction: tx);
            // The folder's own row is deleted by Id, and its count is added to the rows returned.
            rows += conn.Execute(
                "DELETE FROM DriveItems WHERE DriveId = @DriveId AND Id = @Id",
                new { DriveId = driveId, Id = folderId }, transaction: tx);

            // Drop any scope record for the folder or beneath it. Without this,
            // IsScopeCovered can't see the hole punched by the deletes.
            conn.Execute(
                "DELETE FROM IndexedScopes WHERE DriveId = @DriveId AND (ScopeFolderId = @FolderId OR ScopePath = @FolderPath OR ScopePath LIKE @FolderPrefix ESCAPE '\\')",
                new { DriveId = driveId, FolderId = folderId, FolderPath = path, FolderPrefix = prefix }, transaction: tx);

            // The commit comes before the log so the message describes data that was actually
            // committed.
            tx.Commit();
            _logger.LogInformation("Invalidated folder '{Path}': {Count} items removed", path, rows);
            return rows;
        });
    }

    /// <summary>
    /// Removes all cached items and scope rows for one drive. Scope history, list columns and field
    /// values for the drive are left in place.
    /// </summary>
    public void InvalidateDrive(string driveId)
    {
        _db.ExecuteWrite(conn =>
        {
            conn.Execute("DELETE FROM DriveItems WHERE DriveId = @DriveId", new { DriveId = driveId });
            conn.Execute("DELETE FROM IndexedScopes WHERE DriveId = @DriveId", new { DriveId = driveId });
        });
        _logger.LogInformation("Invalidated drive cache");
    }

    /// <summary>
    /// Empties DriveItems and IndexedScopes for every drive; the other tables are untouched.
    /// </summary>
    public void ClearAll()
    {
        _db.ExecuteWrite(conn =>
        {
            conn.Execute("DELETE FROM DriveItems");
            conn.Execute("DELETE FROM IndexedScopes");
        });
        _logger.LogInformation("Cleared all cached data");
    }

    /// <summary>
    /// Deletes scope rows whose crawl stopped without finishing and without leaving a resume token,
    /// so nothing can pick them up again. Incomplete rows that still have a token are kept for
    /// resumption, and DriveItems rows are not touched.
    /// </summary>
    public void CleanupIncompleteIndexes()
    {
        _db.ExecuteWrite(conn =>
        {
            // The list is read first and deleted row by row; its count drives the log line below.
            var incomplete = conn.Query<(string DriveId, string ScopeFolderId, string? ScopePath)>(
                "SELECT DriveId, ScopeFolderId, ScopePath FROM IndexedScopes WHERE IsComplete = 0 AND ResumeToken IS NULL")
                .ToList();
            foreach (var scope in incomplete)
            {
                conn.Execute("DELETE FROM IndexedScopes WHERE DriveId = @DriveId AND ScopeFolderId = @ScopeFolderId",
                    new { DriveId = scope.DriveId, ScopeFolderId = scope.ScopeFolderId });
            }
            if (incomplete.Count > 0)
                _logger.LogInformation("Cleaned up {Count} abandoned index scopes (incomplete, no resume token)", incomplete.Count);
        });
    }

    /// <summary>
    /// Builds the nav tree state for every drive that has at least one IndexedScopes row,
    /// optionally limited to some sites. It gathers libraries, a per-drive scope rollup, active
    /// crawl jobs, failed crawls and the latest analytics, then picks one state per drive in this
    /// order: an active job (Queued or Checking), a failed crawl, NotCached, and finally Fine or
    /// Stale by analytics drift.
    /// </summary>
    public List<NavItemStateData> GetAllNavStates(List<string>? allowedSiteIds = null)
    {
        using var conn = Open();

        // An empty filter plus empty parameters mean that a null or empty allowedSiteIds returns
        // libraries from every site.
        var siteFilter = "";
        var siteParams = new DynamicParameters();
        if (allowedSiteIds is { Count: > 0 })
        {
            // Each site id gets its own named parameter, @sid0, @sid1 and so on, so ids are bound
            // rather than spliced into the SQL text.
            var paramNames = allowedSiteIds.Select((_, i) => $"@sid{i}").ToArray();
            siteFilter = $"AND SiteId IN ({string.Join(',', paramNames)})";
            for (var si = 0; si < allowedSiteIds.Count; si++)
                siteParams.Add($"sid{si}", allowedSiteIds[si]);
        }

        // One persisted row per drive.
        var driveSites = conn.Query<(string DriveId, string SiteId, string ListId)>(
            $"SELECT DriveId, SiteId, ListId FROM Libraries WHERE 1=1 {siteFilter}", siteParams)
            .ToDictionary(r => r.DriveId, r => (r.SiteId, r.ListId));

        // The drive ids taken from the filtered libraries limit every later query, so drives from
        // sites not allowed never appear.
        var siteIdByDrive = driveSites.ToDictionary(kv => kv.Key, kv => kv.Value.SiteId);
        var driveIds = siteIdByDrive.Keys.ToList();

        var driveFilterParams = new DynamicParameters();
        string indexedAtDriveFilter, jobDriveFilter;
        // One set of @did parameters is shared by the WHERE form and the AND form of the drive
        // filter across the four queries below.
        if (driveIds.Count > 0)
        {
            var driveParamNames = driveIds.Select((id, i) => $"@did{i}").ToArray();
            var inClause = string.Join(',', driveParamNames);
            indexedAtDriveFilter = $"WHERE DriveId IN ({inClause})";
            jobDriveFilter = $"AND DriveId IN ({inClause})";
            for (int i = 0; i < driveIds.Count; i++)
                driveFilterParams.Add($"did{i}", driveIds[i]);
        }
        else
        {
            // With no drives, every query gets an always-false filter, so it returns nothing
            // rather than running with an empty IN () list.
            indexedAtDriveFilter = "WHERE 1=0";
            jobDriveFilter = "AND 1=0";
        }

        // Per-drive scope rollup across all indexed scopes — the ItemCount shown in the
        // nav tree is the sum.
        var scopes = conn.Query<(string DriveId, string? IndexedAt, int IsComplete, int ItemCount)>(
            $"""
            SELECT DriveId, MAX(IndexedAt) as IndexedAt, MAX(IsComplete) as IsComplete, COALESCE(SUM(ItemCount), 0) as ItemCount
            FROM IndexedScopes {indexedAtDriveFilter} GROUP BY DriveId
            """, driveFilterParams).ToList();

        // Per-drive active crawl Job.
        var jobsByDrive = conn.Query<(string DriveId, int Status, int Progress)>(
            $"SELECT DriveId, Status, Progress FROM Jobs WHERE Status IN ({(int)JobStatus.Running}, {(int)JobStatus.Queued}, {(int)JobStatus.Paused}) AND JobType IN ({(int)JobType.IndexScope}, {(int)JobType.RemeasureBaseline}) {jobDriveFilter}",
            driveFilterParams).GroupBy(r => r.DriveId).ToDictionary(g => g.Key, g =>
            {
                // When a drive has several active jobs, a running or paused one is preferred over
                // a queued one; if all are queued, the first row is used.
                var r = g.FirstOrDefault(x => x.Status != (int)JobStatus.Queued, g.First());
                return (r.Status, r.Progress);
            });

        // Drives whose latest crawl-scoped Job is terminally failed.
        var failedDriveIds = conn.Query<string>(
            $"""
            SELECT j.DriveId FROM Jobs j
            WHERE j.JobType IN ({(int)JobType.IndexScope}, {(int)JobType.RemeasureBaseline}) AND j.Status = {(int)JobStatus.Failed} {jobDriveFilter}
            AND NOT EXISTS (
                SELECT 1 FROM Jobs j2 WHERE j2.DriveId = j.DriveId
                AND j2.JobType IN ({(int)JobType.IndexScope}, {(int)JobType.RemeasureBaseline}) AND j2.Status = {(int)JobStatus.Completed}
                AND j2.CompletedAt > j.CompletedAt
            ) GROUP BY j.DriveId
            """, driveFilterParams).ToHashSet();

        // Latest DriveAnalytics row per drive — the snapshot the nav tree decorates
        // each drive node with (capacity + last-change marker).
        var analyticsByDrive = conn.Query<NavAnalyticsRow>(
            $"""
            SELECT da.DriveId, da.ItemCount, da.QuotaUsedBytes, da.FileLastActivityDate, da.DriveLastModifiedDateTime
            FROM DriveAnalytics da
            INNER JOIN (
                SELECT DriveId, MAX(ComputedAt) AS MaxComputedAt
                FROM DriveAnalytics {indexedAtDriveFilter}
                GROUP BY DriveId
            ) latest ON latest.DriveId = da.DriveId AND latest.MaxComputedAt = da.ComputedAt
            """, driveFilterParams).ToDictionary(r => r.DriveId);

        // Drives come from the scope rollup, so a library without any IndexedScopes row gets no
        // entry in the result.
        var results = new List<NavItemStateData>();

        foreach (var row in scopes)
        {
            // A missing site id becomes "" on each result.
            siteIdByDrive.TryGetValue(row.DriveId, out var siteId);
            var listId = driveSites.TryGetValue(row.DriveId, out var dr) ? dr.ListId : "";
            analyticsByDrive.TryGetValue(row.DriveId, out var analytics);
            // A drive with no analytics row gives a null comparison result, which the bool? leaves
            // as null rather than false.
            var hasDrift = analytics?.IndexSyncState == IndexSyncState.Drift;

            // An active job takes priority over every other state; a queued job shows Queued, and
            // a running or paused one shows Checking with its Progress.
            if (jobsByDrive.TryGetValue(row.DriveId, out var job))
            {
                results.Add(new NavItemStateData
                {
                    DriveId = row.DriveId, SiteId = siteId ?? "", ListId = listId,
                    State = job.Status == (int)JobStatus.Queued ? IndexState.Queued : IndexState.Checking,
                    ProgressPct = job.Progress, HasDrift = hasDrift,
                    ItemCount = analytics?.ItemCount, QuotaUsedBytes = analytics?.QuotaUsedBytes,
                    DriveLastModifiedDateTime = analytics?.DriveLastModifiedDateTime,
                });
                continue;
            }

            // A drive counts as failed only if no completed crawl job finished after its failed
            // one, which the query above checks.
            if (failedDriveIds.Contains(row.DriveId))
            {
                results.Add(new NavItemStateData
                {
                    DriveId = row.DriveId, SiteId = siteId ?? "", ListId = listId,
                    State = IndexState.Failed, HasDrift = hasDrift,
                    ItemCount = analytics?.ItemCount, QuotaUsedBytes = analytics?.QuotaUsedBytes,
                    DriveLastModifiedDateTime = analytics?.DriveLastModifiedDateTime,
                });
                continue;
            }

            // A drive is NotCached when no scope has a timestamp or its scopes sum to zero items,
            // for example when its only row is a crawl that has just started with ItemCount 0.
            if (string.IsNullOrEmpty(row.IndexedAt) || row.ItemCount == 0)
            {
                results.Add(new NavItemStateData { DriveId = row.DriveId, SiteId = siteId ?? "", ListId = listId, State = IndexState.NotCached, HasDrift = hasDrift,
                    ItemCount = analytics?.ItemCount, QuotaUsedBytes = analytics?.QuotaUsedBytes,
                    DriveLastModifiedDateTime = analytics?.DriveLastModifiedDateTime });
                continue;
            }

            // The remembered date is shown unconditionally, fresh or aging.
            var lastScanned = DateTime.Parse(row.IndexedAt, null, DateTimeStyles.RoundtripKind);
            // State depends only on analytics drift, Stale when drifting and Fine otherwise, while
            // CoveragePct is always reported as 100 here.
            results.Add(new NavItemStateData
            {
                DriveId = row.DriveId, SiteId = siteId ?? "", ListId = listId,
                State = analytics?.IndexSyncState == IndexSyncState.Drift ? IndexState.Stale : IndexState.Fine,
                LastScanned = lastScanned, CoveragePct = 100, HasDrift = hasDrift,
                ItemCount = analytics?.ItemCount, QuotaUsedBytes = analytics?.QuotaUsedBytes,
                DriveLastModifiedDateTime = analytics?.DriveLastModifiedDateTime,
            });
        }

        // Results follow the order of the scope rollup, not the order of the libraries.
        return results;
    }

    /// <summary>The <see cref="DriveAnalyticsRow"/> columns the nav decoration reads,
    /// named the way <see cref="DriveAnalyticsRow"/> names them so Dapper can map them.</summary>
    private class NavAnalyticsRow
    {
        /// <summary>
        /// Defaults to "" so the dictionary key is never null, even before Dapper fills it in.
        /// </summary>
        public string DriveId { get; set; } = "";
        public long? ItemCount { get; set; }
        public long? QuotaUsedBytes { get; set; }
        public string? FileLastActivityDate { get; set; }
        public string? DriveLastModifiedDateTime { get; set; }
        /// <summary>
        /// Computed on every read from the two stored date strings, not loaded from a column.
        /// </summary>
        public IndexSyncState IndexSyncState => DriveAnalyticsRow.GetIndexSyncState(DriveLastModifiedDateTime, FileLastActivityDate);
    }

    /// <summary>
    /// Returns the scope rows of every drive, most recently indexed first.
    /// </summary>
    public List<DriveIndexInfo> GetAllIndexes()
    {
        using var conn = Open();
        return conn.Query<DriveIndexInfo>(
            "SELECT DriveId, ScopeFolderId, ScopePath, IndexedAt, ItemCount, IsComplete FROM IndexedScopes ORDER BY IndexedAt DESC").ToList();
    }

    /// <summary>
    /// A lazy iterator: the connection opens when enumeration starts and is disposed when
    /// enumeration finishes or the enumerator is disposed. Dapper's Query buffers by default, so
    /// all rows are read before the first item is yielded.
    /// </summary>
    public IEnumerable<DriveItemInfo> QueryItems(string driveId, string? scopePath = null)
    {
        using var conn = Open();
        // SqlHelpers builds both the scope filter text and its parameters, so the two calls must
        // receive the same driveId and scopePath.
        var whereClause = SqlHelpers.BuildScopeWhere(driveId, scopePath, tableAlias: "d");
        var param = SqlHelpers.BuildScopeParams(driveId, scopePath);
        var sql = $"""
            SELECT d.Id, d.DriveId, d.Name, d.Size, d.LastModified, d.LastModifiedBy,
                   d.CreatedDateTime, d.CreatedBy, d.IsFolder, d.ChildCount, d.MimeType,
                   d.WebUrl, d.ParentPath, d.ParentId, d.QuickXorHash, d.SpUniqueId
            FROM DriveItems d WHERE {whereClause}
            """;

        foreach (var row in conn.Query(sql, param))
        {
            // Rows arrive as dynamic, and SQLite integers come back as long, hence the long casts
            // on Size, IsFolder and ChildCount; NULL text columns become "", and a NULL ChildCount
            // becomes 0.
            yield return new DriveItemInfo
            {
                Id = (string)row.Id,
                DriveId = (string)row.DriveId,
                Name = (string)row.Name,
                Size = (long)row.Size,
                LastModified = row.LastModified is not null
                    ? DateTime.Parse((string)row.LastModified)
                    : null,
                LastModifiedBy = (string?)row.LastModifiedBy ?? "",
                CreatedDateTime = row.CreatedDateTime is not null
                    ? DateTime.Parse((string)row.CreatedDateTime)
                    : null,
                CreatedBy = (string?)row.CreatedBy ?? "",
                IsFolder = (long)row.IsFolder == 1,
                ChildCount = (int)((long)(row.ChildCount ?? 0L)),
                MimeType = (string?)row.MimeType ?? "",
                WebUrl = (string?)row.WebUrl ?? "",
                ParentPath = (string?)row.ParentPath ?? "",
                ParentId = (string?)row.ParentId ?? "",
                QuickXorHash = (string?)row.QuickXorHash,
                SpUniqueId = (string?)row.SpUniqueId,
            };
        }
    }

    /// <summary>
    /// Builds a parameterised WHERE clause from SearchCriteria and executes it
    /// against the SQLite DriveItems table.
    /// </summary>
    public IReadOnlyList<DriveItemInfo> QuerySearch(string driveId, SearchCriteria criteria, string? scopePath = null, CancellationToken ct = default)
    {
        // The token is checked only here, before the query is built and run.
        ct.ThrowIfCancellationRequested();

        // Neither files nor folders selected: nothing can match.
        if (!criteria.IncludeFiles && !criteria.IncludeFolders)
        {
            // With both kinds excluded, no row can match, so the database is not queried.
            return Array.Empty<DriveItemInfo>();
        }

        // Every filter below is added as one more AND term, so each extra criterion can only
        // narrow the result.
        var conditions = new List<string> { "DriveId = @DriveId" };
        var param = new DynamicParameters();
        param.Add("DriveId", driveId);

        if (!string.IsNullOrEmpty(criteria.QueryText))
        {
            // A plain substring match on Name, with the text escaped so that wildcard characters
            // in it are taken literally.
            conditions.Add("Name LIKE @QueryText ESCAPE '\\'");
            param.Add("QueryText", $"%{SqlHelpers.EscapeLikePattern(criteria.QueryText)}%");
        }

        // Each extension becomes a "%.ext" suffix pattern OR-ed with the others, so "pdf" matches
        // "report.pdf"; IsFolder = 0 keeps out folders named like files.
        if (criteria.FileTypes.Count > 0)
        {
            var orConds = new List<string>();
            for (int i = 0; i < criteria.FileTypes.Count; i++)
            {
                var paramName = $"FileType{i}";
                orConds.Add($"Name LIKE @{paramName} ESCAPE '\\'");
                param.Add(paramName, $"%.{SqlHelpers.EscapeLikePattern(criteria.FileTypes[i])}");
            }
            conditions.Add($"IsFolder = 0 AND ({string.Join(" OR ", orConds)})");
        }

        if (criteria.MinSizeBytes.HasValue)
        {
            // Both size bounds are inclusive.
            conditions.Add("Size >= @MinSize");
            param.Add("MinSize", criteria.MinSizeBytes.Value);
        }
        if (criteria.MaxSizeBytes.HasValue)
        {
            conditions.Add("Size <= @MaxSize");
            param.Add("MaxSize", criteria.MaxSizeBytes.Value);
        }

        // Stored as UTC ISO-8601 strings; convert the inclusive bounds to UTC so the
        // comparison is correct even if the offsets differ.
        if (criteria.ModifiedAfter.HasValue)
        {
            conditions.Add("LastModified >= @ModifiedAfter");
            // UtcDateTime gives the same instant as a UTC "o" string, matching how LastModified is
            // stored, so the text comparison orders correctly.
            param.Add("ModifiedAfter", criteria.ModifiedAfter.Value.UtcDateTime.ToString("o"));
        }
        if (criteria.ModifiedBefore.HasValue)
        {
            conditions.Add("LastModified <= @ModifiedBefore");
            param.Add("ModifiedBefore", criteria.ModifiedBefore.Value.UtcDateTime.ToString("o"));
        }

        if (criteria.CreatedAfter.HasValue)
        {
            conditions.Add("CreatedDateTime >= @CreatedAfter");
            param.Add("CreatedAfter", criteria.CreatedAfter.Value.UtcDateTime.ToString("o"));
        }
        if (criteria.CreatedBefore.HasValue)
        {
            conditions.Add("CreatedDateTime <= @CreatedBefore");
            param.Add("CreatedBefore", criteria.CreatedBefore.Value.UtcDateTime.ToString("o"));
        }

        if (!string.IsNullOrEmpty(criteria.PathContains))
        {
            // Matches the text anywhere in ParentPath, not in the item's own Name.
            conditions.Add("ParentPath LIKE @PathContains ESCAPE '\\'");
            param.Add("PathContains", $"%{SqlHelpers.EscapeLikePattern(criteria.PathContains)}%");
        }

        if (!string.IsNullOrEmpty(criteria.OwnerOrModifiedBy))
        {
            // One parameter serves both columns, so either the creator or the last modifier can
            // match.
            conditions.Add("(CreatedBy LIKE @Owner ESCAPE '\\' OR LastModifiedBy LIKE @Owner ESCAPE '\\')");
            param.Add("Owner", $"%{SqlHelpers.EscapeLikePattern(criteria.OwnerOrModifiedBy)}%");
        }

        // IncludeFiles/Folders are candidate-type restrictions ("what kinds of item am
        // I looking for"), independent of the filters above — so combining them
        // is a straight AND.
        if (criteria.IncludeFiles && !criteria.IncludeFolders)
        {
            // Selecting both files and folders adds no type condition.
            conditions.Add("IsFolder = 0");
        }
        else if (criteria.IncludeFolders && !criteria.IncludeFiles)
        {
            conditions.Add("IsFolder = 1");
        }

        // EmptyFoldersOnly additionally restricts to zero-child (empty) folders.
        if (criteria.EmptyFoldersOnly)
            conditions.Add("(IsFolder = 1 AND ChildCount = 0)");

        // Path scope: restrict to the scope folder's cached subtree.
        if (!string.IsNullOrEmpty(scopePath))
        {
            // Limits results to the subtree under scopePath, using the same equal-or-prefix test
            // as InvalidateFolder, so a sibling such as "Docs2" is excluded from "Docs".
            conditions.Add("(ParentPath = @ScopePath OR ParentPath LIKE @ScopePrefix ESCAPE '\\')");
            param.Add("ScopePath", scopePath);
            param.Add("ScopePrefix", SqlHelpers.EscapeLikePattern(scopePath) + "/%");
        }

        // Folders sort before files, and each kind is ordered by Name.
        var sql = $"""
            SELECT Id, DriveId, Name, Size, LastModified, LastModifiedBy,
                   CreatedDateTime, CreatedBy, IsFolder, ChildCount, MimeType,
                   WebUrl, ParentPath, ParentId, QuickXorHash, SpUniqueId
            FROM DriveItems
            WHERE {string.Join(" AND ", conditions)}
            ORDER BY IsFolder DESC, Name
            """;

        // The connection is opened only after the SQL is fully built, and the results are
        // materialized before it is disposed.
        using var conn = Open();
        return conn.Query<DriveItemInfo>(sql, param).ToList();
    }

    public string? GetRootFolderId(string driveId)
    {
        using var conn = Open();
        return GetRootFolderIdInternal(conn, driveId);
    }

    /// <summary>
    /// Root folder = the folder whose ParentId is empty and which sits at the top of
    /// the cached hierarchy (shallowest ParentPath). Synthetic parent rows carry an
    /// empty ParentId, so a bare ParentId='' scan over the whole drive matches them
    /// too; gating on IsFolder and ordering by ParentPath picks the top one.
    /// Returns null for a cache that's only partially populated.
    /// </summary>
    private static string? GetRootFolderIdInternal(SqliteConnection conn, string driveId)
    {
        // Sorting ParentPath ascending puts an empty path first, so the shallowest parentless
        // folder is chosen.
        const string sql = """
            SELECT Id FROM DriveItems
            WHERE DriveId = @DriveId AND IsFolder = 1 AND ParentId = ''
            ORDER BY ParentPath
            LIMIT 1
            """;
        return conn.QueryFirstOrDefault<string?>(sql, new { DriveId = driveId });
    }

    /// <summary>
    /// Resolves a folder's cache-relative path (forward-slash joined, no leading slash —
    /// e.g. "Documents/a") from its ID, matching the convention the crawler stores
    /// (ParentPath + "/" + Name). Returns null when the folder is "root" or is the
    /// drive's top-level container itself (both mean the whole cached library).
    /// Resolves through the persisted DriveItems table only.
    /// </summary>
    public string? ResolveFolderPath(string driveId, string folderId)
    {
        using var conn = Open();

        var rootId = GetRootFolderIdInternal(conn, driveId);
        // Both the literal "root" and the cached root folder's own id mean the whole library, so
        // no path is returned.
        if (folderId == "root" || folderId == rootId)
            return null;

        // IsFolder = 1 makes a file id resolve to null just like an unknown id.
        var row = conn.QueryFirstOrDefault<(string Name, string? ParentPath)?>(
            "SELECT Name, ParentPath FROM DriveItems WHERE DriveId = @DriveId AND Id = @Id AND IsFolder = 1",
            new { DriveId = driveId, Id = folderId });

        if (row == null) return null;
        // For example, ParentPath "Documents" and Name "a" give "Documents/a".
        return string.IsNullOrEmpty(row.Value.ParentPath)
            ? row.Value.Name
            : $"{row.Value.ParentPath}/{row.Value.Name}";
    }

    /// <summary>
    /// Returns which of the given ids are cached for the drive. The ids go into a per-connection
    /// temp table in chunks, and one join then finds them. Duplicates in the input collapse through
    /// INSERT OR IGNORE, and ids not in the cache are absent: three ids with one uncached return
    /// two. The order of the result is not fixed.
    /// </summary>
    public List<string> GetCachedItemIds(string driveId, IReadOnlyList<string> itemIds)
    {
        if (itemIds.Count == 0) return new List<string>();

        using var conn = Open();
        // Session-local temp table: the IN-clause chunk size and the id join are
        // independent.
        conn.Execute("CREATE TEMP TABLE IF NOT EXISTS _LookupIds (Id TEXT PRIMARY KEY)");
        // Clears any rows left from an earlier call on the same connection before new ids go in.
        conn.Execute("DELETE FROM _LookupIds");
        // All chunk inserts share one transaction; the join afterwards runs outside it.
        using (var tx = conn.BeginTransaction())
        {
            foreach (var chunk in itemIds.Chunk(SqliteInParamLimit))
            {
                // One multi-row INSERT per chunk binds at most SqliteInParamLimit parameters.
                var sb = new StringBuilder("INSERT OR IGNORE INTO _LookupIds (Id) VALUES ");
                var param = new DynamicParameters();
                for (int i = 0; i < chunk.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append($"(@id{i})");
                    param.Add($"id{i}", chunk[i]);
                }
                conn.Execute(sb.ToString(), param, transaction: tx);
            }
            tx.Commit();
        }
        return conn.Query<string>(
            "SELECT d.Id FROM DriveItems d INNER JOIN _LookupIds l ON d.Id = l.Id WHERE d.DriveId = @DriveId",
            new { DriveId = driveId }).ToList();
    }

    /// <summary>
    /// Lists the cached children of a folder, with folders first and then by name, or returns null
    /// when there are none. A null result therefore stands for both an uncached folder and an empty
    /// one.
    /// </summary>
    public List<DriveItemInfo>? QueryChildrenOfFolder(string driveId, string parentId)
    {
        using var conn = Open();
        List<DriveItemInfo> children;
        if (string.IsNullOrEmpty(parentId) || parentId == "root")
        {
            // Top-level shape: ParentPath = '' AND ParentId != ''.
            // INDEXED BY IX_DriveItems_ParentPath: ParentPath='' guarantees a seek
            // into the actual top-level rows.
            children = conn.Query<DriveItemInfo>(
                """
                SELECT Id, DriveId, Name, Size, LastModified, LastModifiedBy,
                         CreatedDateTime, CreatedBy, IsFolder, ChildCount, MimeType,
                         WebUrl, ParentPath, ParentId, QuickXorHash, SpUniqueId
                  FROM DriveItems INDEXED BY IX_DriveItems_ParentPath
                  WHERE DriveId = @DriveId AND ParentPath = ''
                    AND ParentId != ''
                  ORDER BY IsFolder DESC, Name
                """,
                new { DriveId = driveId }).ToList();
        }
        else
        {
            // Non-root folders match on ParentId, the same rule ReconcileFolderChildren uses to
            // find a folder's children.
            children = conn.Query<DriveItemInfo>(
                """
                SELECT Id, DriveId, Name, Size, LastModified, LastModifiedBy,
                         CreatedDateTime, CreatedBy, IsFolder, ChildCount, MimeType,
                         WebUrl, ParentPath, ParentId, QuickXorHash, SpUniqueId
                  FROM DriveItems WHERE DriveId = @DriveId AND ParentId = @ParentId
                  ORDER BY IsFolder DESC, Name
                """,
                new { DriveId = driveId, ParentId = parentId }).ToList();
        }

        // Both branches end here when nothing was found, before any grouping.
        if (children.Count == 0) return null;

        // True (name, IsFolder) duplicates keep the real row instead of the synthetic one.
        return children
            .GroupBy(i => (i.Name, i.IsFolder))
            .Select(g => g.Count() == 1
                ? g.First()
                : g.FirstOrDefault(i => !i.Id.StartsWith("synth-")) ?? g.First())
            .OrderByDescending(i => i.IsFolder).ThenBy(i => i.Name)
            .ToList();
    }

    /// <summary>Per-drive item count and total size of non-folder items, for the Cache tab tree.</summary>
    public List<CacheDriveSummary> GetCacheSummaryByDrive()
    {
        using var conn = Open();
        // All scope rows are loaded once, newest first, and then grouped per drive in memory.
        var indexRows = conn.Query<DriveIndexInfo>(
            "SELECT DriveId, ScopeFolderId, ScopePath, IndexedAt, ItemCount, IsComplete FROM IndexedScopes ORDER BY IndexedAt DESC").ToList();

        // Only drives that have at least one scope row appear, even if DriveItems holds rows for
        // other drives.
        var driveIds = indexRows.Select(s => s.DriveId).Distinct().ToList();
        var results = new List<CacheDriveSummary>();

        // Folder sizes are left out of the total, and a drive with no rows gets 0 through
        // TryGetValue below.
        var sizeByDrive = conn.Query<(string DriveId, long TotalSize)>(
            "SELECT DriveId, COALESCE(SUM(CASE WHEN IsFolder = 0 THEN Size ELSE 0 END), 0) as TotalSize FROM DriveItems GROUP BY DriveId"
        ).ToDictionary(r => r.DriveId, r => r.TotalSize);

        foreach (var driveId in driveIds)
        {
            var scopes = indexRows.Where(s => s.DriveId == driveId).ToList();
            sizeByDrive.TryGetValue(driveId, out var totalSize);

            // TotalItemCount adds up scope ItemCounts, so overlapping scopes are counted more than
            // once; the oldest and newest times are the min and max IndexedAt strings.
            results.Add(new CacheDriveSummary
            {
                DriveId = driveId,
                ScopeCount = scopes.Count,
                TotalItemCount = scopes.Sum(s => s.ItemCount),
                TotalSize = totalSize,
                OldestIndexedAt = scopes.Min(s => s.IndexedAt) ?? "",
                NewestIndexedAt = scopes.Max(s => s.IndexedAt) ?? "",
                Scopes = scopes,
            });
        }

        // Drives are ordered by their newest IndexedAt string, which is chronological for "o"
        // timestamps.
        return results.OrderByDescending(d => d.NewestIndexedAt).ToList();
    }

    /// <summary>
    /// Replaces the drive's whole column set: the existing rows are deleted, then every column is
    /// inserted in the same transaction. An empty list leaves the drive with no columns.
    /// </summary>
    public void SaveListColumns(string driveId, IReadOnlyList<ListColumnInfo> columns)
    {
        _db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();
            conn.Execute("DELETE FROM ListColumns WHERE DriveId = @DriveId", new { DriveId = driveId }, transaction: tx);
            // Dapper runs the INSERT once per column, with the bools stored as 0 or 1.
            conn.Execute("""
                INSERT INTO ListColumns (DriveId, ColumnName, DisplayName, ColumnType, IsRequired, IsCustom, ChoiceValues)
                VALUES (@DriveId, @ColumnName, @DisplayName, @ColumnType, @IsRequired, @IsCustom, @ChoiceValues)
                """, columns.Select(c => new
            {
                DriveId = driveId, c.ColumnName, c.DisplayName, c.ColumnType,
                IsRequired = c.IsRequired ? 1 : 0,
                IsCustom = c.IsCustom ? 1 : 0,
                c.ChoiceValues
            }), transaction: tx);
            tx.Commit();
        });
    }

    /// <summary>
    /// Required columns come first, then columns are ordered by display name.
    /// </summary>
    public List<ListColumnInfo> GetListColumns(string driveId)
    {
        using var conn = Open();
        return conn.Query<ListColumnInfo>(
            "SELECT ColumnName, DisplayName, ColumnType, IsRequired, IsCustom, ChoiceValues FROM ListColumns WHERE DriveId = @DriveId ORDER BY IsRequired DESC, DisplayName",
            new { DriveId = driveId }).ToList();
    }

    /// <summary>
    /// Replaces all field values for the drive in one transaction. An empty dictionary returns
    /// early and, unlike SaveListColumns, leaves the existing values in place.
    /// </summary>
    public void SaveItemFieldValues(string driveId, Dictionary<string, Dictionary<string, string>> itemFields)
    {
        if (itemFields.Count == 0) return;
        _db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();
            conn.Execute("DELETE FROM ItemFieldValues WHERE DriveId = @DriveId", new { DriveId = driveId }, transaction: tx);
            // Rows are collected across items and flushed once at least 1000 have built up; the
            // check runs after each item, so items of 300 fields each flush 1200 rows after the
            // fourth item.
            var batch = new List<object>();
            foreach (var (itemId, fields) in itemFields)
            {
                foreach (var (colName, value) in fields)
                    batch.Add(new { DriveId = driveId, ItemId = itemId, ColumnName = colName, Value = value });
                if (batch.Count >= 1000)
                {
                    conn.Execute("""
                        INSERT OR REPLACE INTO ItemFieldValues (DriveId, ItemId, ColumnName, Value)
                        VALUES (@DriveId, @ItemId, @ColumnName, @Value)
                        """, batch, transaction: tx);
                    batch.Clear();
                }
            }
            // The final flush writes whatever is left below the threshold.
            if (batch.Count > 0)
                conn.Execute("""
                    INSERT OR REPLACE INTO ItemFieldValues (DriveId, ItemId, ColumnName, Value)
                    VALUES (@DriveId, @ItemId, @ColumnName, @Value)
                    """, batch, transaction: tx);
            tx.Commit();
        });
    }

    /// <summary>
    /// Builds one row per file in scope, with a value for each custom column and GapCount, the
    /// number of empty values. For example, with custom columns Dept and Owner, a file with only
    /// Dept set has GapCount 1. Rows with the most gaps come first, then by ParentPath and Name.
    /// </summary>
    public List<FileMetadataRow> GetMetadataDetail(string driveId, string? scopePath = null)
    {
        using var conn = Open();

        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, tableAlias: "d");
        var scopeParams = SqlHelpers.BuildScopeParams(driveId, scopePath);

        // Check which custom field columns exist
        var customCols = conn.Query<string>(
            "SELECT ColumnName FROM ListColumns WHERE DriveId = @DriveId AND IsCustom = 1",
            new { DriveId = driveId }).ToHashSet();

        // With no custom columns, there is nothing to pivot and no file rows are read.
        if (customCols.Count == 0) return new List<FileMetadataRow>();

        // Pivot the field values into columns
        var rows = conn.Query($"""
            SELECT d.Id, d.Name, d.ParentPath, d.Size, d.CreatedBy, d.LastModifiedBy, d.LastModified
            FROM DriveItems d WHERE {scopeWhere} AND d.IsFolder = 0
            """, scopeParams).ToList();

        // Dapper expands IN @Columns into one parameter per element of the array.
        var fieldsByItemAndColumn = conn.Query<(string ItemId, string ColumnName, string? Value)>(
            "SELECT ItemId, ColumnName, Value FROM ItemFieldValues WHERE DriveId = @DriveId AND ColumnName IN @Columns",
            new { DriveId = driveId, Columns = customCols.ToArray() }).ToList();

        var fieldsLookup = fieldsByItemAndColumn.GroupBy(f => f.ItemId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(f => f.ColumnName, f => f.Value));

        var results = new List<FileMetadataRow>();
        foreach (var row in rows)
        {
            var itemId = (string)row.Id;
            // A file with no stored values gets a null fields map, so every column counts as a
            // gap.
            fieldsLookup.TryGetValue(itemId, out var fields);
            var gapCount = 0;
            var pivotedFields = new Dictionary<string, string>();

            foreach (var col in customCols)
            {
                var value = fields != null && fields.TryGetValue(col, out var v) ? v : "";
                pivotedFields[col] = value!;
                if (string.IsNullOrEmpty(value)) gapCount++;
            }

            results.Add(new FileMetadataRow
            {
                Id = itemId,
                Name = (string)row.Name,
                ParentPath = (string?)row.ParentPath ?? "",
                Size = (long)row.Size,
                CreatedBy = (string?)row.CreatedBy ?? "",
                LastModifiedBy = (string?)row.LastModifiedBy ?? "",
                LastModified = row.LastModified?.ToString(),
                Fields = pivotedFields,
                GapCount = gapCount,
            });
        }

        return results.OrderByDescending(f => f.GapCount).ThenBy(f => f.ParentPath).ThenBy(f => f.Name).ToList();
    }

    /// <summary>
    /// Computes, for each custom column, the share of files with a non-empty value, as a percent
    /// rounded to one place: 57 filled out of 200 files gives 28.5.
    /// </summary>
    public List<MetadataFieldRate> GetCustomFieldFillRates(string driveId)
    {
        using var conn = Open();

        var totalFiles = conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM DriveItems WHERE DriveId = @DriveId AND IsFolder = 0",
            new { DriveId = driveId });

        // Returning early when there are no files also keeps the division below from dividing by
        // zero.
        if (totalFiles == 0) return new List<MetadataFieldRate>();

        var customCols = conn.Query<(string ColumnName, string DisplayName)>(
            "SELECT ColumnName, DisplayName FROM ListColumns WHERE DriveId = @DriveId AND IsCustom = 1",
            new { DriveId = driveId }).ToDictionary(c => c.ColumnName, c => c.DisplayName);

        if (customCols.Count == 0) return new List<MetadataFieldRate>();

        // The counts are not joined with DriveItems, so values stored for folders or for items no
        // longer cached are counted too; the Math.Min below caps such a rate at 100.
        var filledCounts = conn.Query<(string ColumnName, int FilledCount)>(
            """
            SELECT ColumnName, COUNT(DISTINCT ItemId) as FilledCount
            FROM ItemFieldValues
            WHERE DriveId = @DriveId AND Value != '' AND ColumnName IN @Columns
            GROUP BY ColumnName
            """, new { DriveId = driveId, Columns = customCols.Keys.ToArray() }).ToDictionary(r => r.ColumnName, r => r.FilledCount);

        var rates = new List<MetadataFieldRate>();
        foreach (var (colName, displayName) in customCols)
        {
            // A column with no filled values is missing from the dictionary and reads as 0.
            filledCounts.TryGetValue(colName, out var filled);
            rates.Add(new MetadataFieldRate
            {
                FieldName = displayName,
                ColumnName = colName,
                FilledCount = filled,
                FillRate = Math.Min(100, Math.Round((double)filled / totalFiles * 100, 1)),
            });
        }

        return rates;
    }

    /// <summary>
    /// Deletes one scope row and then the cached items under its path. The path must be read before
    /// the row is deleted; a scope with an empty or null path removes its row but no items.
    /// </summary>
    public void DeleteScope(string driveId, string scopeFolderId)
    {
        _db.ExecuteWrite(conn =>
        {
            var scopePath = conn.ExecuteScalar<string?>(
                "SELECT ScopePath FROM IndexedScopes WHERE DriveId = @DriveId AND ScopeFolderId = @ScopeFolderId",
                new { DriveId = driveId, ScopeFolderId = scopeFolderId });

            conn.Execute(
                "DELETE FROM IndexedScopes WHERE DriveId = @DriveId AND ScopeFolderId = @ScopeFolderId",
                new { DriveId = driveId, ScopeFolderId = scopeFolderId });

            if (!string.IsNullOrEmpty(scopePath))
            {
                // Uses the same equal-or-prefix test as InvalidateFolder; the folder's own row,
                // which sits at its parent's path, is not matched.
                conn.Execute(
                    "DELETE FROM DriveItems WHERE DriveId = @DriveId AND (ParentPath = @Path OR ParentPath LIKE @PathPrefix ESCAPE '\\')",
                    new { DriveId = driveId, Path = scopePath, PathPrefix = SqlHelpers.EscapeLikePattern(scopePath) + "/%" });
            }
        });
        _logger.LogInformation("Deleted scope from drive index");
    }

    /// <summary>
    /// Bulk-resolve local DriveItems.Id for many SharePoint UniqueIds.
    /// Keys are normalized (lowercase, inner braces stripped) at the boundary.
    /// Missing keys are simply absent from the result — callers decide what to do
    /// with un-indexed references.
    /// </summary>
    public IReadOnlyDictionary<string, string> ResolveItemIdsBySpUniqueId(
        string driveId, IReadOnlyCollection<string> spUniqueIds)
    {
        // Ordinal comparison is enough because every key is lowercased before it is stored.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (spUniqueIds is null || spUniqueIds.Count == 0) return map;

        // Blank inputs normalize to "" and are dropped, and duplicates are removed, so each key is
        // looked up once.
        var normalized = spUniqueIds
            .Select(NormalizeSpUniqueId)
            .Where(k => k.Length > 0)
            .Distinct()
            .ToList();
        if (normalized.Count == 0) return map;

        using var conn = Open();
        foreach (var chunk in normalized.Chunk(SqliteInParamLimit))
        {
            // The SQL lowercase-and-trim expression matches NormalizeSpUniqueId, so a stored
            // "{ABC}" and an input "abc" meet on the key "abc".
            var rows = conn.Query<(string Id, string SpUniqueId)>(
                "SELECT Id, SpUniqueId FROM DriveItems WHERE DriveId = @DriveId AND lower(trim(trim(SpUniqueId), '{}')) IN @Keys",
                new { DriveId = driveId, Keys = chunk });
            foreach (var row in rows)
            {
                var key = NormalizeSpUniqueId(row.SpUniqueId);
                // If two cached rows normalize to the same key, the one read last wins.
                if (key.Length > 0) map[key] = row.Id;
            }
        }
        return map;
    }

    /// <summary>
    /// Normalize a SharePoint UniqueId for comparison. UniqueIds arrive with
    /// inconsistent braces and case (e.g. "{F3A2BC7E-…}" uppercase vs "f3a2bc7e-…"
    /// lowercase). Lowercase AND trim braces to collapse both representations to the same key.
    /// </summary>
    public static string NormalizeSpUniqueId(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? "" : raw.Trim().Trim('{', '}').ToLowerInvariant();

    /// <summary>
    /// One column list shared by GetItem and QueryDescendants, so Dapper maps their rows onto
    /// DriveItemInfo by column name.
    /// </summary>
    private const string ItemColumns = """
        Id, DriveId, Name, Size, LastModified, LastModifiedBy, CreatedDateTime, CreatedBy, IsFolder, ChildCount,
        MimeType, WebUrl, ParentPath, ParentId, QuickXorHash, SpUniqueId
        """;

    /// <summary>
    /// Returns null when the item is not cached for this drive.
    /// </summary>
    public DriveItemInfo? GetItem(string driveId, string itemId)
    {
        using var conn = Open();
        return conn.QueryFirstOrDefault<DriveItemInfo>(
            $"SELECT {ItemColumns} FROM DriveItems WHERE DriveId = @DriveId AND Id = @Id",
            new { DriveId = driveId, Id = itemId });
    }

    /// <summary>
    /// Read from the M0047 health columns of the drive's root scope, or of its latest scope when
    /// the root was never indexed.
    /// </summary>
    public DriveScanHealth? GetDriveScanHealth(string driveId)
    {
        using var conn = Open();
        // ScopeFolderId = 'root' evaluates to 1 for the root row, so DESC puts the root first;
        // without a root row, the most recently indexed scope is used.
        return conn.QueryFirstOrDefault<DriveScanHealth>("""
            SELECT DriveId, LastScanStatus, LastErrorCategory, LastErrorAt, LastSuccessfulScanAt
            FROM IndexedScopes WHERE DriveId = @DriveId
            ORDER BY ScopeFolderId = 'root' DESC, IndexedAt DESC LIMIT 1
            """, new { DriveId = driveId });
    }

    /// <summary>
    /// Returns true only for a cached row that is a folder; a cached file id returns false.
    /// </summary>
    public bool IsCachedFolder(string driveId, string folderId)
    {
        using var conn = Open();
        return conn.ExecuteScalar<int>(
            "SELECT EXISTS(SELECT 1 FROM DriveItems WHERE DriveId = @DriveId AND Id = @Id AND IsFolder = 1)",
            new { DriveId = driveId, Id = folderId }) == 1;
    }

    /// <summary>
    /// Walks the tree by ParentId with a recursive query and returns every descendant, but not the
    /// folder itself. If F holds A and B and A holds C, the result is A, B and C. UNION drops
    /// duplicate ids, so the recursion ends even when ParentId links form a loop.
    /// </summary>
    public List<DriveItemInfo> QueryDescendants(string driveId, string folderId)
    {
        using var conn = Open();
        return conn.Query<DriveItemInfo>($"""
            WITH RECURSIVE Below(Id) AS (
                SELECT Id FROM DriveItems WHERE DriveId = @DriveId AND ParentId = @FolderId
                UNION
                SELECT d.Id FROM DriveItems d INNER JOIN Below b ON d.ParentId = b.Id WHERE d.DriveId = @DriveId
            )
            SELECT {ItemColumns} FROM DriveItems WHERE DriveId = @DriveId AND Id IN (SELECT Id FROM Below)
            """, new { DriveId = driveId, FolderId = folderId }).ToList();
    }

    /// <summary>
    /// Changes only this row's ParentId and ParentPath; the rows beneath it keep their existing
    /// ParentPath values.
    /// </summary>
    public void UpdateItemParent(string driveId, string itemId, string newParentId, string newParentPath)
    {
        _db.ExecuteWrite(conn => conn.Execute(
            "UPDATE DriveItems SET ParentId = @ParentId, ParentPath = @ParentPath WHERE DriveId = @DriveId AND Id = @Id",
            new { DriveId = driveId, Id = itemId, ParentId = newParentId, ParentPath = newParentPath }));
    }

    /// <summary>
    /// Overwrites the content hash and size of one cached row; the other columns are unchanged.
    /// </summary>
    public void UpdateItemContent(string driveId, string itemId, string quickXorHash, long size)
    {
        _db.ExecuteWrite(conn => conn.Execute(
            "UPDATE DriveItems SET QuickXorHash = @Hash, Size = @Size WHERE DriveId = @DriveId AND Id = @Id",
            new { DriveId = driveId, Id = itemId, Hash = quickXorHash, Size = size }));
    }
}
