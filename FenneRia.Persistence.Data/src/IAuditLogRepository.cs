/*
 * Declares asynchronous recording of audit entries, listing of recent ones optionally filtered by
 * user, and purging of entries older than a given number of days.
 */
using FenneRia.Persistence.Data;
using FenneRia.Common.Models.Analytics;
using FenneRia.Common.Models.Cost;
using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    public interface IAuditLogRepository
    {
        Task<long> RecordAsync(AuditLogEntry entry, CancellationToken ct = default);
        IReadOnlyList<AuditLogEntry> QueryRecent(string? userId = null, int limit = 100);
        int PurgeOldAuditLogs(int retentionDays);
    }
}
