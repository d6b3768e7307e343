/*
 * Records terms-of-use events per user in the TermsAcceptance table and answers whether a user has
 * accepted. Reads open an installation connection directly, while writes go through
 * ExecuteInstallationWrite. A null user id is stored and matched as "system", except when
 * deleting.
 */
using FenneRia.Models;
using Dapper;

namespace FenneRia.Persistence.Data;

public class TermsRepository : ITermsRepository
{
    /// <summary>
    /// HasAcceptedCurrentTerms checks against this version, so changing it means earlier
    /// acceptances no longer count.
    /// </summary>
    public const string CurrentTermsVersion = "1.0";
    private readonly DbConnectionFactory _db;

    public TermsRepository(DbConnectionFactory db)
    {
        _db = db;
    }

    public bool HasAcceptedCurrentTerms(string userId)
    {
        using var conn = _db.OpenInstallation();
        // Only Accepted rows for this exact version count, so rows of other event types never undo
        // an acceptance.
        var count = conn.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM TermsAcceptance
              WHERE TermsVersion = @Version AND EventType = @EventType AND UserId = @UserId",
            new { Version = CurrentTermsVersion, EventType = (int)TermsEvent.Accepted, UserId = userId ?? "system" });
        return count > 0;
    }

    public string? GetLatestAcceptedVersion(string userId)
    {
        using var conn = _db.OpenInstallation();
        // Returns null when the user has no Accepted row. EventAt holds fixed-width UTC round-trip
        // strings, so text order matches time order.
        return conn.QueryFirstOrDefault<string>(
            $@"SELECT TermsVersion FROM TermsAcceptance
              WHERE EventType = {(int)TermsEvent.Accepted} AND UserId = @UserId
              ORDER BY EventAt DESC LIMIT 1",
            new { UserId = userId ?? "system" });
    }

    public void RecordEvent(string termsVersion, TermsEvent eventType, string? appVersion, string userId)
    {
        _db.ExecuteInstallationWrite(conn =>
        {
            conn.Execute(
                @"INSERT INTO TermsAcceptance (TermsVersion, EventType, EventAt, AppVersion, UserId)
                  VALUES (@TermsVersion, @EventType, @EventAt, @AppVersion, @UserId)",
                new
                {
                    TermsVersion = termsVersion,
                    EventType = (int)eventType,
                    EventAt = DateTime.UtcNow.ToString("o"),
                    AppVersion = appVersion ?? "",
                    UserId = userId ?? "system"
                });
        });
    }

    public int DeleteByUserId(string userId)
    {
        // Returns the number of rows removed.
        return _db.ExecuteInstallationWrite(conn => conn.Execute(
            "DELETE FROM TermsAcceptance WHERE UserId = @UserId",
            new { UserId = userId }));
    }
}
