/*
 * Reads and writes rows of a Users table through Dapper on SQLite connections from
 * DbConnectionFactory and maps them to UserRow. Most methods use the installation database;
 * MirrorIntoTenant writes through ExecuteWrite instead. A local identity becomes a user id by
 * looking up its row and either refreshing LastSeenAt or inserting a row with a new GUID. Later
 * claim updates fill in email, name and directory ids without overwriting known values with nulls.
 */
using Dapper;
using Microsoft.Extensions.Logging;

namespace FenneRia.Persistence.Data;

public class UserRepository : IUserRepository
{
    /// <summary>
    /// Well-known user ID returned when no local identity is supplied.
    /// </summary>
    public const string SystemUserId = "system";

    private readonly DbConnectionFactory _db;
    private readonly ILogger<UserRepository> _logger;

    public UserRepository(DbConnectionFactory db, ILogger<UserRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    public string UpsertInstallationByLocalIdentity(string localIdentity, string? displayName = null)
    {
        // A null or empty identity maps to SystemUserId without opening a connection, so no Users
        // row is ever created for it.
        if (string.IsNullOrEmpty(localIdentity)) return SystemUserId;

        using var conn = _db.OpenInstallation();
        return UpsertByLocalIdentityCore(conn, localIdentity, displayName);
    }

    public void MirrorIntoTenant(string id, string localIdentity, string? email, string? displayName,
        string? objectId, string? graphTenantId)
    {
        // Both keys are required; if either is missing, nothing is written and the call returns
        // silently.
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(localIdentity)) return;

        _db.ExecuteWrite(conn =>
        {
            // Round-trip "o" format of a UTC time gives fixed-width ISO 8601 text ending in Z, so
            // these timestamps sort as text in time order.
            var now = DateTime.UtcNow.ToString("o");
            // The insert adds the row only when it conflicts with no existing row, and the update
            // then runs in every case. COALESCE keeps the stored value when an argument is null,
            // so Email = null leaves an existing address in place. An empty string is not null and
            // does overwrite it. LocalIdentity is set only by the insert and never changed
            // afterwards.
            conn.Execute(@"
                INSERT OR IGNORE INTO Users (Id, LocalIdentity, Email, DisplayName, ObjectId, GraphTenantId, FirstSeenAt, LastSeenAt)
                VALUES (@Id, @LocalIdentity, @Email, @DisplayName, @ObjectId, @GraphTenantId, @Now, @Now);
                UPDATE Users
                SET Email = COALESCE(@Email, Email),
                    DisplayName = COALESCE(@DisplayName, DisplayName),
                    ObjectId = COALESCE(@ObjectId, ObjectId),
                    GraphTenantId = COALESCE(@GraphTenantId, GraphTenantId),
                    LastSeenAt = @Now
                WHERE Id = @Id;",
                new { Id = id, LocalIdentity = localIdentity, Email = email, DisplayName = displayName,
                    ObjectId = objectId, GraphTenantId = graphTenantId, Now = now });
        });
    }

    public bool UpdateAadClaimsOnInstallation(string id, string? email, string? displayName, string? objectId, string? graphTenantId)
    {
        if (string.IsNullOrEmpty(id)) return false;

        return _db.ExecuteInstallationWrite(conn =>
        {
            var changed = conn.Execute(@"
            UPDATE Users
            SET Email = COALESCE(@Email, Email),
                DisplayName = COALESCE(@DisplayName, DisplayName),
                ObjectId = COALESCE(@ObjectId, ObjectId),
                GraphTenantId = COALESCE(@GraphTenantId, GraphTenantId),
                LastSeenAt = @Now
            WHERE Id = @Id;",
                new { Id = id, Email = email, DisplayName = displayName, ObjectId = objectId, GraphTenantId = graphTenantId, Now = DateTime.UtcNow.ToString("o") });
            // LastSeenAt is always assigned, so any existing row counts as changed even when the
            // claims are identical; false means no row has this Id.
            return changed > 0;
        });
    }

    public UserRow? GetByIdFromInstallation(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;

        using var conn = _db.OpenInstallation();
        return conn.QueryFirstOrDefault<UserRow>(
            "SELECT Id, LocalIdentity, Email, DisplayName, ObjectId, GraphTenantId, FirstSeenAt, LastSeenAt FROM Users WHERE Id = @Id;",
            new { Id = id });
    }

    public UserRow? GetByLocalIdentityFromInstallation(string localIdentity)
    {
        if (string.IsNullOrEmpty(localIdentity)) return null;

        using var conn = _db.OpenInstallation();
        return conn.QueryFirstOrDefault<UserRow>(
            "SELECT Id, LocalIdentity, Email, DisplayName, ObjectId, GraphTenantId, FirstSeenAt, LastSeenAt FROM Users WHERE LocalIdentity = @LocalIdentity;",
            new { LocalIdentity = localIdentity });
    }

    public UserRow? GetByEmailFromInstallation(string email)
    {
        if (string.IsNullOrEmpty(email)) return null;

        using var conn = _db.OpenInstallation();
        // COLLATE NOCASE ignores ASCII case only. If several rows match, QueryFirstOrDefault
        // returns whichever SQLite yields first, in no specified order.
        return conn.QueryFirstOrDefault<UserRow>(
            "SELECT Id, LocalIdentity, Email, DisplayName, ObjectId, GraphTenantId, FirstSeenAt, LastSeenAt FROM Users WHERE Email = @Email COLLATE NOCASE;",
            new { Email = email });
    }

    // ---------------------------------------------------------------
    // Private helpers
    // ---------------------------------------------------------------

    private static string UpsertByLocalIdentityCore(Microsoft.Data.Sqlite.SqliteConnection conn,
        string localIdentity, string? displayName)
    {
        // Look up first, then either refresh or insert. An existing row keeps its stored
        // DisplayName even when a different one is passed.
        var existing = conn.QueryFirstOrDefault<string>(
            "SELECT Id FROM Users WHERE LocalIdentity = @LocalIdentity;",
            new { LocalIdentity = localIdentity });

        var now = DateTime.UtcNow.ToString("o");
        if (existing != null)
        {
            conn.Execute(
                "UPDATE Users SET LastSeenAt = @Now WHERE Id = @Id;",
                new { Now = now, Id = existing });
            return existing;
        }

        var id = Guid.NewGuid().ToString();
        // With no displayName, the local identity itself is stored as the display name.
        conn.Execute(@"
            INSERT INTO Users (Id, LocalIdentity, DisplayName, FirstSeenAt, LastSeenAt)
            VALUES (@Id, @LocalIdentity, @DisplayName, @Now, @Now);",
            new { Id = id, LocalIdentity = localIdentity, DisplayName = displayName ?? localIdentity, Now = now });
        return id;
    }
}

/// <summary>
/// Dapper fills these properties from the selected columns by name; the required strings start as
/// empty rather than null.
/// </summary>
public class UserRow
{
    public string Id { get; set; } = "";
    public string LocalIdentity { get; set; } = "";
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public string? ObjectId { get; set; }
    public string? GraphTenantId { get; set; }
    public string FirstSeenAt { get; set; } = "";
    public string LastSeenAt { get; set; } = "";
}
