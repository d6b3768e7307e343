/*
 * Contract for recording audit log entries and reading a user's most recent ones.
 */
using FenneRia.Models;

namespace FenneRia.Services.Services;

public interface IAuditService
{
    Task<long> RecordAsync(AuditLogEntry entry, CancellationToken ct = default);
    IReadOnlyList<AuditLogEntry> QueryRecent(string userId, int limit);
}
