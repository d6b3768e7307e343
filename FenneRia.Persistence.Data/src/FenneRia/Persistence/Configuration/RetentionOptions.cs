using System.ComponentModel.DataAnnotations;

namespace FenneRia.Persistence.Configuration
{
    /// <summary>
    /// Configuration options for FenneRia data retention policies.
    /// </summary>
    public class RetentionOptions
    {
        /// <summary>
        /// How long to retain completed indexing jobs (in days).
        /// Default: 30 days.
        /// </summary>
        [Range(0, 3650)]
        public int JobsRetentionDays { get; set; } = 30;

        /// <summary>
        /// How many readiness scores to retain per drive.
        /// Default: 100 entries per drive.
        /// </summary>
        [Range(0, 10000)]
        public int ReadinessScoresKeepPerDrive { get; set; } = 100;

        /// <summary>
        /// How long to retain drive analytics snapshots (in days).
        /// Default: 365 days (1 year).
        /// </summary>
        [Range(0, 3650)]
        public int AnalyticsRetentionDays { get; set; } = 365;

        /// <summary>
        /// How long to retain indexed-scopes audit log entries (in days).
        /// Default: 365 days (1 year).
        /// </summary>
        [Range(0, 3650)]
        public int IndexedScopesHistoryRetentionDays { get; set; } = 365;

        /// <summary>
        /// How long to retain audit log entries (in days).
        /// Default: 365 days (1 year).
        /// </summary>
        [Range(0, 3650)]
        public int AuditLogRetentionDays { get; set; } = 365;
    }
}
