/*
 * Carries stale-share summary figures, set only at initialization: age counts, optional sensitive
 * and external counts, and lists of buckets, scope rows, batches and findings.
 */
using System.Collections.Generic;

namespace FenneRia.Common.Models.Protect
{
    public sealed class ProtectStaleSharesDto
    {
        public int TotalStale { get; init; }
        public int OverOneYear { get; init; }
        public int OverTwoYears { get; init; }
        public int SafeCleanupCandidates { get; init; }
        public int? SensitiveStale { get; init; }
        public int? ExternalStale { get; init; }
        /// <summary>
        /// True only when TotalStale is positive; the other counts and lists are not consulted.
        /// </summary>
        public bool HasData => TotalStale > 0;

        /// <summary>
        /// Lists default to empty arrays, so unset ones read as empty rather than null.
        /// </summary>
        public IReadOnlyList<string> AgeBuckets { get; init; } = System.Array.Empty<string>();
        public IReadOnlyList<StaleScopeRow> AgingByScope { get; init; } = System.Array.Empty<StaleScopeRow>();
        public IReadOnlyList<StaleAgeBucket> CleanupByAge { get; init; } = System.Array.Empty<StaleAgeBucket>();
        public IReadOnlyList<StaleBatch> Batches { get; init; } = System.Array.Empty<StaleBatch>();
        public IReadOnlyList<ExposureFinding> Candidates { get; init; } = System.Array.Empty<ExposureFinding>();
    }
}
