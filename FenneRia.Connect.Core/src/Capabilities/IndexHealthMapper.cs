using System.Globalization;
using FenneRia.Connect.Common.Catalog;
using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Connect.Core.Capabilities;

/// <summary>
/// Turns the index's bookkeeping for a drive (its root scope row and its recorded scan health) into
/// the health a Connect client sees. Shared by the catalog, index and search capabilities, so the
/// three report a library the same way.
/// </summary>
internal static class IndexHealthMapper
{
    /// <summary>
    /// The root scope row of every indexed drive, keyed by drive id. A drive with no root row has never
    /// been indexed as a whole. The newest row wins when a drive has more than one.
    /// </summary>
    public static Dictionary<string, DriveIndexInfo> RootIndexesByDrive(IDriveIndexRepository index)
    {
        var roots = new Dictionary<string, DriveIndexInfo>(StringComparer.Ordinal);
        // GetAllIndexes lists the newest first, so TryAdd keeps the newest root row.
        foreach (var scope in index.GetAllIndexes().Where(scope => scope.ScopeFolderId == "root"))
        {
            roots.TryAdd(scope.DriveId, scope);
        }

        return roots;
    }

    /// <summary>
    /// Health, item count, time of the last index and the category of the last scan error. A failed
    /// latest scan reads Failed whatever the index holds; otherwise a drive with no root index is
    /// NotIndexed, and one whose root index is incomplete or older than the TTL is Stale.
    /// </summary>
    public static (IndexHealth Health, int? ItemCount, DateTimeOffset? LastIndexedAt, string? LastErrorCategory) Project(
        DriveScanHealth? health, DriveIndexInfo? root, int ttlMinutes)
    {
        var indexedAt = ParseTime(root?.IndexedAt) ?? ToOffset(health?.LastSuccessfulScanAt);
        var failed = string.Equals(health?.LastScanStatus, "Failed", StringComparison.OrdinalIgnoreCase);
        var state = failed ? IndexHealth.Failed
            : root is null ? IndexHealth.NotIndexed
            : root.IsComplete != 1 || indexedAt is null || DateTimeOffset.UtcNow - indexedAt.Value >= TimeSpan.FromMinutes(ttlMinutes) ? IndexHealth.Stale
            : IndexHealth.Healthy;
        return (state, root?.ItemCount, indexedAt, failed ? health!.LastErrorCategory?.ToString() : null);
    }

    /// <summary>
    /// An index time as an offset. A time of unspecified kind is read as UTC, the form the index stores.
    /// </summary>
    public static DateTimeOffset? ToOffset(DateTime? value) => value switch
    {
        null => null,
        { Kind: DateTimeKind.Unspecified } time => new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc)),
        var time => new DateTimeOffset(time.Value.ToUniversalTime()),
    };

    /// <summary>A time the index or the job rows store as text, or <see langword="null"/> when there is none.</summary>
    public static DateTimeOffset? ParseTime(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;
}
