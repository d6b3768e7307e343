/*
 * Declares one user-and-product workspace session (JSON payload with schema version and timestamp)
 * and the calls that read, upsert, quarantine and delete it, plus tenant-keyed lookup and
 * quarantine calls.
 */
namespace FenneRia.Persistence.Data;

/// <summary>
/// The record keeps UpdatedAtUtc as a DateTimeOffset; the table from migration 48 stores it as
/// TEXT.
/// </summary>
public sealed record FileManagerWorkspaceSessionRecord(
    string UserId,
    string TenantId,
    string ProductId,
    int SchemaVersion,
    string PayloadJson,
    DateTimeOffset UpdatedAtUtc);

public interface IFileManagerWorkspaceSessionRepository
{
    FileManagerWorkspaceSessionRecord? Get(string userId, string productId);
    FileManagerWorkspaceSessionRecord? GetLegacyTenant(string userId, string tenantId, string productId);
    void Upsert(FileManagerWorkspaceSessionRecord session);
    void Quarantine(FileManagerWorkspaceSessionRecord session, string reason);
    void QuarantineLegacyTenant(FileManagerWorkspaceSessionRecord session, string reason);
    void Delete(string userId, string productId);
}
