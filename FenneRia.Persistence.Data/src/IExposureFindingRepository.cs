using System;
using System.Collections.Generic;
using FenneRia.Common.Models.Protect;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Persistence for the protect-exposure store (<see cref="ExposureFinding"/> +
    /// <see cref="FindingAuditEvent"/>, schema v56). This is the authoritative source for
    /// exposure: <c>ProtectScanEngine</c> computes the findings in memory each run and this
    /// repository is the single place that state hydrates from.
    /// </summary>
    public interface IExposureFindingRepository
    {
        // Inserts a scanner-detected finding (status Open).
        void Insert(ExposureFinding finding);
        // All findings, ordered by FirstSeenUtc descending. Each argument is an optional
        // filter on the status, severity, and site of the findings.
        IReadOnlyList<ExposureFinding> Query(FindingStatus? status = null,
            FindingSeverity? severity = null, string siteId = null);
        // Returns null when there is no such finding.
        ExposureFinding GetById(Guid id);
        // Merges a successful run's findings for one drive into the store and flips findings the
        // scan can no longer reproduce to Remediated. Returns the upsert/reopen/stale counts.
        ExposureReconcileResult ReconcileForDrive(string driveId, Guid scanRunId,
            DateTimeOffset observedAt, IReadOnlyList<ExposureFinding> fresh);
        // Records an operator transition (acknowledge / assign / unassign / resolve /
        // accept-risk / reopen / note) and updates the finding's mutable state in one transaction.
        FindingAuditEvent RecordAudit(Guid findingId, FindingAuditEventType eventType,
            FindingStatus? newStatus, string newOwner, bool applyOwner, string note,
            string actor, DateTimeOffset at);
        // Audit trail for a finding, oldest first.
        IReadOnlyList<FindingAuditEvent> GetAuditEvents(Guid findingId);
        // Count of still-active (open/acknowledged/assigned/mitigated) findings for one
        // drive last seen before the given instant — the drive-exposure→0 trigger.
        int CountActiveStaleByDrive(string driveId, DateTimeOffset olderThanUtc);
    }
}
