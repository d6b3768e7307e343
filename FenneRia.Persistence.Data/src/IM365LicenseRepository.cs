using System;
using System.Collections.Generic;
using FenneRia.Common.Models.M365;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Tenant-level persistence for the M365 service-plan drill-down: the append-only
    /// <c>M365SubscribedSkuSnapshot</c> history, the <c>M365UserLicense</c> per-user cache
    /// and <c>M365ServicePlanDefinition</c> reference data (schema v66).
    /// </summary>
    public interface IM365LicenseRepository
    {
        /// <summary>
        /// Appends one pull as history — prior snapshots are never overwritten. All rows of
        /// a call share one timestamp.
        /// </summary>
        void AppendSkuSnapshot(IReadOnlyList<M365SubscribedSkuRecord> rows);

        /// <summary>
        /// Replaces the whole per-user state snapshot, so users removed from the tenant are
        /// dropped rather than left stale.
        /// </summary>
        void ReplaceUserLicenseSnapshot(IReadOnlyList<M365UserLicenseRecord> rows);

        /// <summary>Latest pull (highest snapshot id); empty when no SKU snapshot exists.</summary>
        IReadOnlyList<M365SubscribedSkuRecord> GetLatestSkuSnapshot();

        /// <summary>Current per-user service-plan states; empty when none captured.</summary>
        IReadOnlyList<M365UserLicenseRecord> GetLatestUserLicenseSnapshot();

        /// <summary>Capture time of the latest pull (UTC), or null when none exists.</summary>
        DateTime? GetLatestSkuSnapshotAtUtc();

        /// <summary>
        /// The pull before the latest one, for the trend column; empty when there is no
        /// earlier snapshot. The trend matches a SKU's service plans against this list, so an
        /// empty result just leaves every trend "Unknown".
        /// </summary>
        IReadOnlyList<M365SubscribedSkuRecord> GetPreviousSkuSnapshot();
    }
}
