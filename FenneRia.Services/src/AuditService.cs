using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services;

/// <summary>
/// The signed-in account's audit log (AuditLog table of the tenant database); Connect calls are
/// written here through AuditServiceConnectSink.
/// </summary>
public sealed class AuditService : IAuditService
{
    private readonly IAuditLogRepository _repository;

    public AuditService(IAuditLogRepository repository) => _repository = repository;

    /// <summary>Returns the stored entry's id.</summary>
    public Task<long> RecordAsync(AuditLogEntry entry, CancellationToken ct = default) => _repository.RecordAsync(entry, ct);

    public IReadOnlyList<AuditLogEntry> QueryRecent(string userId, int limit) => _repository.QueryRecent(userId, limit);
}
