/*
 * Passes every read, upsert and quarantine call straight through to the injected session
 * repository, adding no logic of its own. The legacy-tenant lookup takes an extra tenant id, and
 * the legacy quarantine goes to the repository's separate legacy method.
 */
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Workspace;

public sealed class FileManagerWorkspaceSessionStore : IFileManagerWorkspaceSessionStore
{
    private readonly IFileManagerWorkspaceSessionRepository _sessions;

    public FileManagerWorkspaceSessionStore(IFileManagerWorkspaceSessionRepository sessions)
    {
        // A null repository fails here with ArgumentNullException, so no later call can reach a
        // null repository.
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
    }

    public FileManagerWorkspaceSessionRecord? Get(string userId, string productId) =>
        _sessions.Get(userId, productId);

    public FileManagerWorkspaceSessionRecord? GetLegacyTenant(string userId, string tenantId, string productId) =>
        _sessions.GetLegacyTenant(userId, tenantId, productId);

    public void Upsert(FileManagerWorkspaceSessionRecord session) => _sessions.Upsert(session);

    public void Quarantine(FileManagerWorkspaceSessionRecord session, string reason) =>
        _sessions.Quarantine(session, reason);

    public void QuarantineLegacyTenant(FileManagerWorkspaceSessionRecord session, string reason) =>
        _sessions.QuarantineLegacyTenant(session, reason);
}
