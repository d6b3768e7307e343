using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Writes of the analysis results: readiness scores (ReadinessScores) and the per-drive
/// analytics snapshots (DriveAnalytics, one appended row per analysis or metadata refresh).
/// </summary>
public partial class AnalysisRepository : IAnalysisRepository
{
    public void SaveReadinessScore(string driveId, ReadinessScoreRecord record)
    {
        // ScoredAt is stored as a UTC round-trip string, so string order is time order, which the
        // history ORDER BY and the purge ranking rely on.
        _db.ExecuteWrite(conn => conn.Execute("""
            INSERT OR REPLACE INTO ReadinessScores
                (DriveId, ScoredAt, Composite, DuplicateScore, MetadataScore, FreshnessScore, NamingScore, NoiseScore, TriggerDescription)
            VALUES
                (@DriveId, @ScoredAt, @Composite, @DuplicateScore, @MetadataScore, @FreshnessScore, @NamingScore, @NoiseScore, @TriggerDescription)
            """, new
        {
            DriveId = driveId,
            ScoredAt = record.ScoredAt.ToUniversalTime().ToString("o"),
            record.Composite, record.DuplicateScore, record.MetadataScore, record.FreshnessScore,
            record.NamingScore, record.NoiseScore, record.TriggerDescription
        }));
    }

    /// <summary>The drive's latest scores, newest first.</summary>
    public List<ReadinessScoreRecord> GetScoreHistory(string driveId, int limit = 6)
    {
        using var conn = _db.Open();
        // RoundtripKind reads the trailing Z back as a UTC DateTime.
        return conn.Query<(string ScoredAt, int Composite, int DuplicateScore, int MetadataScore, int FreshnessScore, int NamingScore, int NoiseScore, string? TriggerDescription)>("""
            SELECT ScoredAt, Composite, DuplicateScore, MetadataScore, FreshnessScore, NamingScore, NoiseScore, TriggerDescription
            FROM ReadinessScores WHERE DriveId = @DriveId ORDER BY ScoredAt DESC LIMIT @Limit
            """, new { DriveId = driveId, Limit = limit })
            .Select(r => new ReadinessScoreRecord
            {
                ScoredAt = DateTime.Parse(r.ScoredAt, null, DateTimeStyles.RoundtripKind),
                Composite = r.Composite, DuplicateScore = r.DuplicateScore, MetadataScore = r.MetadataScore,
                FreshnessScore = r.FreshnessScore, NamingScore = r.NamingScore, NoiseScore = r.NoiseScore,
                TriggerDescription = r.TriggerDescription ?? "",
            }).ToList();
    }

    /// <summary>
    /// Keeps the newest keepPerDrive rows of each drive and returns how many were deleted. With 103
    /// rows and 100 kept, 3 go. Rows with equal ScoredAt rank in no set order.
    /// </summary>
    public int PurgeOldScores(int keepPerDrive = 100)
        => _db.ExecuteWrite(conn => conn.Execute("""
            DELETE FROM ReadinessScores WHERE rowid IN (
                SELECT rowid FROM (
                    SELECT rowid, ROW_NUMBER() OVER (PARTITION BY DriveId ORDER BY ScoredAt DESC) AS Rank
                    FROM ReadinessScores)
                WHERE Rank > @Keep)
            """, new { Keep = keepPerDrive }));

    /// <summary>
    /// Appends the drive's analytics row for this analysis. The drive metadata columns (quota,
    /// item count, dates, recycle-bin count) carry over from the previous row.
    /// </summary>
    public void PersistDriveAnalytics(string driveId, string jobId, long totalSize, int fileCount, int folderCount,
        StaleContentResult staleContent, List<DuplicateGroup> duplicateGroups, long totalDuplicateBytes,
        MetadataQualityResult metadataQuality, NamingIssuesResult namingIssues, int emptyFolderCount)
    {
        // Summed as long so the total across columns can't overflow int.
        var metadataFilled = metadataQuality.FieldRates.Sum(r => (long)r.FilledCount);
        // The stale-30d count depends on the bucket label text matching exactly. Missing is files
        // times custom columns minus filled: 200 × 3 − 450 = 150, floored at 0. The date scalars
        // run on the writer's connection inside this write and compare the stored strings.
        _db.ExecuteWrite(conn => AppendSnapshot(conn, driveId, jobId, new Dictionary<string, object?>
        {
            ["FileCount"] = fileCount,
            ["FileSizeSum"] = totalSize,
            ["FolderCount"] = folderCount,
            ["FileStaleCount30d"] = staleContent.AgeBuckets.Where(b => b.Label != "Last 30 days").Sum(b => b.FileCount),
            ["FileStaleCount1y"] = staleContent.AgingFileCount + staleContent.StaleFileCount,
            ["FileStaleCount2y"] = staleContent.StaleFileCount,
            ["FileStaleSizeSum2y"] = staleContent.StaleFileSize,
            ["FileDuplicateGroupCount"] = duplicateGroups.Count,
            ["FileDuplicateFileCount"] = duplicateGroups.Sum(g => g.Files.Count),
            ["FileDuplicateReclaimableBytes"] = totalDuplicateBytes,
            ["FileMetadataCustomFieldCount"] = metadataQuality.CustomColumnCount,
            ["FileMetadataFilledCount"] = metadataFilled,
            ["FileMetadataMissingCount"] = Math.Max(0, (long)metadataQuality.TotalFiles * metadataQuality.CustomColumnCount - metadataFilled),
            ["FileNameViolationCount"] = namingIssues.TotalIssueCount,
            ["FolderEmptyCount"] = emptyFolderCount,
            ["FileLastActivityDate"] = conn.ExecuteScalar<string?>(
                "SELECT MAX(LastModified) FROM DriveItems WHERE DriveId = @DriveId AND IsFolder = 0", new { DriveId = driveId }),
            ["FileNewestCreatedDate"] = conn.ExecuteScalar<string?>(
                "SELECT MAX(CreatedDateTime) FROM DriveItems WHERE DriveId = @DriveId AND IsFolder = 0", new { DriveId = driveId }),
            ["FileOldestModifiedDate"] = conn.ExecuteScalar<string?>(
                "SELECT MIN(LastModified) FROM DriveItems WHERE DriveId = @DriveId AND IsFolder = 0", new { DriveId = driveId }),
        }));
    }

    /// <summary>
    /// Appends a row with the drive's Graph metadata; the file aggregates carry over from the
    /// previous row.
    /// </summary>
    public void UpsertDriveMetadata(string driveId, string jobId, DriveMetadata metadata, int itemCount)
    {
        // This always appends a new snapshot row; no existing row is changed.
        _db.ExecuteWrite(conn => AppendSnapshot(conn, driveId, jobId, new Dictionary<string, object?>
        {
            ["QuotaUsedBytes"] = metadata.QuotaUsedBytes,
            ["QuotaDeletedBytes"] = metadata.QuotaDeletedBytes,
            ["ItemCount"] = itemCount,
            ["LibraryCreatedDate"] = metadata.CreatedDateTime,
            ["DriveLastModifiedDateTime"] = metadata.LastModifiedDateTime,
        }));
    }

    /// <summary>
    /// Inserts a new DriveAnalytics row: the drive's latest row with <paramref name="values"/>
    /// laid over it. ScopePath is the producing job's scope, as M0051 records it. Column names
    /// come from the table itself or the literals above; every value is a parameter.
    /// </summary>
    private static void AppendSnapshot(SqliteConnection conn, string driveId, string? jobId, Dictionary<string, object?> values)
    {
        // Dapper's untyped row implements IDictionary, so the copy carries every column of the
        // drive's latest row, latest by ComputedAt.
        var previous = conn.QueryFirstOrDefault(
            "SELECT * FROM DriveAnalytics WHERE DriveId = @DriveId ORDER BY ComputedAt DESC LIMIT 1",
            new { DriveId = driveId }) as IDictionary<string, object?>;
        var row = previous is null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(previous);
        // Dropped so the new row doesn't inherit the previous row's values for them.
        row.Remove("CreatedAt");
        row.Remove("ModifiedAt");
        row["DriveId"] = driveId;
        // A new ComputedAt makes this row the drive's latest for the next append.
        row["ComputedAt"] = DateTime.UtcNow.ToString("o");
        row["JobId"] = jobId;
        // No job, an unknown job or an empty ScopePath all give NULL.
        row["ScopePath"] = jobId is null ? null : conn.ExecuteScalar<string?>(
            "SELECT NULLIF(ScopePath, '') FROM Jobs WHERE JobId = @JobId", new { JobId = jobId });
        // The supplied values are applied last, so they win over the carried-over columns.
        foreach (var (column, value) in values) row[column] = value;

        // Column names are interpolated into the SQL; only the values go in as parameters.
        var columns = row.Keys.ToList();
        conn.Execute(
            $"INSERT INTO DriveAnalytics ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select(c => "@" + c))})",
            new DynamicParameters(row));
    }
}
