using Dapper;
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// The licence record in the installation database's single-row LicenseState table (Id = 1), so
/// one licence covers every tenant of this installation.
/// </summary>
public class LicenseRepository
{
    private readonly DbConnectionFactory _db;

    public LicenseRepository(DbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>The stored record, or null when no licence was ever saved or it was cleared.</summary>
    public LicenseStateRecord? GetLicenseState()
    {
        using var conn = _db.OpenInstallation();
        return conn.QueryFirstOrDefault<LicenseStateRecord>(
            @"SELECT LicenseKey, InstanceId, Tier, Status, ExpiresAt, LastValidated, GraceDeadline,
                     CustomerEmail, CustomerName, ActivatedAt
              FROM LicenseState WHERE Id = 1");
    }

    /// <summary>Writes the row, replacing what was stored.</summary>
    public void SaveLicenseState(LicenseStateRecord record)
    {
        _db.ExecuteInstallationWrite(conn => conn.Execute(
            @"INSERT OR REPLACE INTO LicenseState
                  (Id, LicenseKey, InstanceId, Tier, Status, ExpiresAt, LastValidated, GraceDeadline, CustomerEmail, CustomerName, ActivatedAt)
              VALUES
                  (1, @LicenseKey, @InstanceId, @Tier, @Status, @ExpiresAt, @LastValidated, @GraceDeadline, @CustomerEmail, @CustomerName, @ActivatedAt)",
            record));
    }

    public void ClearLicenseState()
    {
        _db.ExecuteInstallationWrite(conn => conn.Execute("DELETE FROM LicenseState WHERE Id = 1"));
    }
}
