/*
 * Keeps file-manager workspace sessions in an installation-level table keyed by user and product,
 * and can also read and quarantine rows from an older per-tenant table. Every read passes through
 * Map and CreateRecord, which check that the schema version fits an int and that the stored
 * timestamp parses; otherwise they throw InvalidDataException. Writes store timestamps as UTC
 * round-trip strings. Quarantining copies a session into a quarantine table with a normalized
 * reason and deletes the live row. Both steps run in one transaction, so either both take effect
 * or neither does.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Dapper;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Storage implementation behind the file-manager workspace session service.
/// </summary>
public sealed class FileManagerWorkspaceSessionRepository(DbConnectionFactory db)
    : IFileManagerWorkspaceSessionRepository
{
    /// <summary>
    /// Returns null when no row matches the user and product pair.
    /// </summary>
    public FileManagerWorkspaceSessionRecord? Get(string userId, string productId)
    {
        using var conn = db.OpenInstallation();
        var row = conn.QuerySingleOrDefault<WorkspaceSessionRow>(
            """
            SELECT UserId, ActiveTenantId, ProductId, SchemaVersion, PayloadJson, UpdatedAtUtc
            FROM FileManagerInstallationWorkspaceSessions
            WHERE UserId = @UserId AND ProductId = @ProductId
            """,
            new { UserId = userId, ProductId = productId });
        return Map(row);
    }

    public FileManagerWorkspaceSessionRecord? GetLegacyTenant(string userId, string tenantId, string productId)
    {
        // When the legacy database is not initialized there is nothing to read, so the method
        // returns null without opening a connection.
        if (!db.IsInitialized)
            return null;

        using var conn = db.Open();
        // Checking sqlite_master first means a database without the legacy table returns null
        // instead of raising a SQL error.
        var hasTable = conn.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='FileManagerWorkspaceSessions'") > 0L;
        if (!hasTable)
            return null;

        var row = conn.QuerySingleOrDefault<LegacyWorkspaceSessionRow>(
            """
            SELECT UserId, TenantId, ProductId, SchemaVersion, PayloadJson, UpdatedAtUtc
            FROM FileManagerWorkspaceSessions
            WHERE UserId = @UserId AND TenantId = @TenantId AND ProductId = @ProductId
            """,
            new { UserId = userId, TenantId = tenantId, ProductId = productId });
        return Map(row);
    }

    /// <summary>
    /// On a (UserId, ProductId) conflict, the tenant, schema version, payload and timestamp are all
    /// overwritten, so each user keeps at most one session per product. The record's TenantId is
    /// stored in the ActiveTenantId column.
    /// </summary>
    public void Upsert(FileManagerWorkspaceSessionRecord session)
    {
        ArgumentNullException.ThrowIfNull(session);

        db.ExecuteInstallationWrite(conn =>
        {
            conn.Execute(
                """
                INSERT INTO FileManagerInstallationWorkspaceSessions
                    (UserId, ActiveTenantId, ProductId, SchemaVersion, PayloadJson, UpdatedAtUtc)
                VALUES
                    (@UserId, @ActiveTenantId, @ProductId, @SchemaVersion, @PayloadJson, @UpdatedAtUtc)
                ON CONFLICT(UserId, ProductId) DO UPDATE SET
                    ActiveTenantId = excluded.ActiveTenantId,
                    SchemaVersion = excluded.SchemaVersion,
                    PayloadJson = excluded.PayloadJson,
                    UpdatedAtUtc = excluded.UpdatedAtUtc
                """,
                ToParameters(session));
        });
    }

    public void Quarantine(FileManagerWorkspaceSessionRecord session, string reason)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The reason is normalized before the write, so a blank or overlong reason never reaches
        // the database.
        var safeReason = NormalizeReason(reason);

        db.ExecuteInstallationWrite(conn =>
        {
            // The insert and the delete share this transaction, so a failed insert leaves the live
            // session untouched.
            using var tx = conn.BeginTransaction();
            conn.Execute(
                """
                INSERT INTO FileManagerInstallationWorkspaceSessionQuarantine
                    (UserId, ActiveTenantId, ProductId, SchemaVersion, PayloadJson,
                     OriginalUpdatedAtUtc, QuarantinedAtUtc, Reason)
                VALUES
                    (@UserId, @ActiveTenantId, @ProductId, @SchemaVersion, @PayloadJson,
                     @UpdatedAtUtc, @QuarantinedAtUtc, @Reason)
                """,
                new
                {
                    session.UserId,
                    ActiveTenantId = session.TenantId,
                    session.ProductId,
                    session.SchemaVersion,
                    session.PayloadJson,
                    UpdatedAtUtc = FormatTimestamp(session.UpdatedAtUtc),
                    QuarantinedAtUtc = FormatTimestamp(DateTimeOffset.UtcNow),
                    Reason = safeReason
                }, tx);

            // The session itself is the parameter object, and Dapper binds @UserId and @ProductId
            // from its properties.
            conn.Execute("""
                DELETE FROM FileManagerInstallationWorkspaceSessions
                WHERE UserId = @UserId AND ProductId = @ProductId
                """, session, tx);
            // Without Commit, disposing the transaction rolls back both statements.
            tx.Commit();
        });
    }

    /// <summary>
    /// This works the same way as Quarantine, but it uses the legacy connection and tables, and the
    /// delete also matches on TenantId.
    /// </summary>
    public void QuarantineLegacyTenant(FileManagerWorkspaceSessionRecord session, string reason)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!db.IsInitialized)
            return;
        var safeReason = NormalizeReason(reason);

        db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();
            conn.Execute(
                """
                INSERT INTO FileManagerWorkspaceSessionQuarantine
                    (UserId, TenantId, ProductId, SchemaVersion, PayloadJson,
                     OriginalUpdatedAtUtc, QuarantinedAtUtc, Reason)
                VALUES
                    (@UserId, @TenantId, @ProductId, @SchemaVersion, @PayloadJson,
                     @UpdatedAtUtc, @QuarantinedAtUtc, @Reason)
                """,
                new
                {
                    session.UserId,
                    session.TenantId,
                    session.ProductId,
                    session.SchemaVersion,
                    session.PayloadJson,
                    UpdatedAtUtc = FormatTimestamp(session.UpdatedAtUtc),
                    QuarantinedAtUtc = FormatTimestamp(DateTimeOffset.UtcNow),
                    Reason = safeReason
                }, tx);

            // The key includes TenantId here, so only the session for that one tenant is removed.
            conn.Execute("""
                DELETE FROM FileManagerWorkspaceSessions
                WHERE UserId = @UserId AND TenantId = @TenantId AND ProductId = @ProductId
                """, session, tx);
            tx.Commit();
        });
    }

    /// <summary>
    /// Deleting a session that does not exist affects zero rows and is not an error.
    /// </summary>
    public void Delete(string userId, string productId)
    {
        db.ExecuteInstallationWrite(conn =>
        {
            conn.Execute(
                """
                DELETE FROM FileManagerInstallationWorkspaceSessions
                WHERE UserId = @UserId AND ProductId = @ProductId
                """,
                new { UserId = userId, ProductId = productId });
        });
    }

    /// <summary>
    /// Maps the record to the installation table's parameter names by renaming TenantId to
    /// ActiveTenantId and formatting the timestamp as a UTC string.
    /// </summary>
    private static object ToParameters(FileManagerWorkspaceSessionRecord session) => new
    {
        session.UserId,
        ActiveTenantId = session.TenantId,
        session.ProductId,
        session.SchemaVersion,
        session.PayloadJson,
        UpdatedAtUtc = FormatTimestamp(session.UpdatedAtUtc)
    };

    /// <summary>
    /// Two overloads exist because the installation row carries ActiveTenantId and the legacy row
    /// carries TenantId; both pass it on as the record's tenant id.
    /// </summary>
    private static FileManagerWorkspaceSessionRecord? Map(WorkspaceSessionRow? row)
    {
        return row is null
            ? null
            : CreateRecord(row.UserId, row.ActiveTenantId, row.ProductId, row.SchemaVersion, row.PayloadJson, row.UpdatedAtUtc);
    }

    private static FileManagerWorkspaceSessionRecord? Map(LegacyWorkspaceSessionRow? row)
    {
        return row is null
            ? null
            : CreateRecord(row.UserId, row.TenantId, row.ProductId, row.SchemaVersion, row.PayloadJson, row.UpdatedAtUtc);
    }

    private static FileManagerWorkspaceSessionRecord CreateRecord(
        string userId,
        string tenantId,
        string productId,
        long schemaVersion,
        string payloadJson,
        string updatedAtUtc)
    {
        // The version is read as a long and range-checked before the cast to int, so a stored
        // 3000000000 throws instead of wrapping to a negative number.
        if (schemaVersion is < int.MinValue or > int.MaxValue)
            throw new InvalidDataException("Workspace schema version is outside the supported integer range.");
        // RoundtripKind keeps the offset written by FormatTimestamp, and a malformed string throws
        // instead of producing a default time.
        if (!DateTimeOffset.TryParse(
            updatedAtUtc,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var parsed))
            throw new InvalidDataException("Workspace timestamp is not a valid round-trip timestamp.");
        return new FileManagerWorkspaceSessionRecord(
            userId,
            tenantId,
            productId,
            (int)schemaVersion,
            payloadJson,
            parsed);
    }

    /// <summary>
    /// A blank or null reason becomes "invalid". Any other reason is trimmed and cut to at most 80
    /// characters, so a 100-character reason keeps its first 80 and a 12-character reason is
    /// unchanged.
    /// </summary>
    private static string NormalizeReason(string? reason)
    {
        return string.IsNullOrWhiteSpace(reason)
            ? "invalid"
            : reason.Trim()[..Math.Min(reason.Trim().Length, 80)];
    }

    /// <summary>
    /// Converting to UTC first makes every stored string carry a +00:00 offset. For example,
    /// 10:00+02:00 is stored as 08:00+00:00, which keeps the text form consistent whatever offset
    /// the caller used.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset timestamp) =>
        timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Property names must match the selected columns for Dapper to map them. SchemaVersion is a
    /// long because SQLite returns integers as 64-bit values.
    /// </summary>
    private sealed class WorkspaceSessionRow
    {
        public string UserId { get; init; } = "";
        public string ActiveTenantId { get; init; } = "";
        public string ProductId { get; init; } = "";
        public long SchemaVersion { get; init; }
        public string PayloadJson { get; init; } = "";
        public string UpdatedAtUtc { get; init; } = "";
    }

    /// <summary>
    /// This row type mirrors the legacy table, which has TenantId in place of ActiveTenantId.
    /// </summary>
    private sealed class LegacyWorkspaceSessionRow
    {
        public string UserId { get; init; } = "";
        public string TenantId { get; init; } = "";
        public string ProductId { get; init; } = "";
        public long SchemaVersion { get; init; }
        public string PayloadJson { get; init; } = "";
        public string UpdatedAtUtc { get; init; } = "";
    }
}
