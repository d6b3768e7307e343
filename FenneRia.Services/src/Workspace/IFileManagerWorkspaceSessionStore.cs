/*
 * Contract for workspace session records keyed by user and product, with a lookup also keyed by
 * tenant; Upsert writes a record, and each quarantine method takes a record with a reason.
 */
using FenneRia.Persistence;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Workspace;

public interface IFileManagerWorkspaceSessionStore
{
    FileManagerWorkspaceSessionRecord Get(string userId, string productId);
    FileManagerWorkspaceSessionRecord GetLegacyTenant(string userId, string tenantId, string productId);
    void Upsert(FileManagerWorkspaceSessionRecord session);
    void Quarantine(FileManagerWorkspaceSessionRecord session, string reason);
    void QuarantineLegacyTenant(FileManagerWorkspaceSessionRecord session, string reason);
}
