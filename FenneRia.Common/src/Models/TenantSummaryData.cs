namespace FenneRia.Models;

/// <summary>
/// Tenant-wide rollup for the dashboard. Nullable scores stay null when nothing has been scored, so
/// the UI can tell "no score" apart from a real zero.
/// </summary>
public class TenantSummaryData
{
    // Tenant-level overall score
    public int? OverallScore { get; set; }
    /// <summary>
    /// Score from the prior scan, kept next to OverallScore so the view can show a change. Null
    /// when no earlier score exists.
    /// </summary>
    public int? PreviousScore { get; set; }
    public string Tier { get; set; }

    public DateTime? LastScanCompleted { get; set; }
    /// <summary>
    /// Set apart from LastScanCompleted, so staleness is decided by whoever fills this model, not
    /// worked out here.
    /// </summary>
    public bool IsStale { get; set; }

    // Dimension scores (aggregate across all scanned sites/libraries)
    public DimensionScoresData Dimensions { get; set; }

    // Summary totals across all scanned sites
    public int TotalSiteCount { get; set; }
    /// <summary>
    /// Starts as "none" rather than null, so a tenant that has never been scanned still carries one
    /// of the listed status values.
    /// </summary>
    public string CurrentScanStatus { get; set; } = "none"; // pending | running | completed | stopped | failed | none
    public int ScannedSiteCount { get; set; }
    public long TotalStorageBytes { get; set; }
    /// <summary>
    /// Bytes that could be freed out of TotalStorageBytes. Kept as long because tenant storage can
    /// go past the int range.
    /// </summary>
    public long ReclaimableBytes { get; set; }
    public long TotalFileCount { get; set; }
    public double StaleContentPct { get; set; }
    public double CoveragePct { get; set; }

    // Copilot impact hero card values
    public CopilotImpactData CopilotImpact { get; set; }

    // Top issues ranked by score
    public List<TopIssueData> TopIssues { get; set; } = new();

    // Score history for trend chart
    public List<ScoreHistoryPointData> ScoreHistory { get; set; } = new();

    // Summary per site
    public List<SiteSummaryRowData> Sites { get; set; } = new();

    /// <summary>
    /// Sites flagged IsInactive in the per-site rows. It is set on its own and is not recomputed
    /// from Sites.
    /// </summary>
    public int InactiveSiteCount { get; set; }
}

/// <summary>
/// One score per readiness dimension. The same five fields also appear flat on SiteSummaryRowData
/// and ReadinessScoreRecord, so a new dimension has to be added in all three places.
/// </summary>
public class DimensionScoresData
{
    public int DuplicateScore { get; set; }
    public int MetadataScore { get; set; }
    public int FreshnessScore { get; set; }
    public int NamingScore { get; set; }
    public int NoiseScore { get; set; }
}

public class ScoreHistoryPointData
{
    public DateTime ScanDate { get; set; }
    public int Score { get; set; }
}

/// <summary>
/// One row of the tenant site table. SiteId and DisplayName default to empty so rows always
/// serialise with strings.
/// </summary>
public class SiteSummaryRowData
{
    public string SiteId { get; set; } = "";
    public string Url { get; set; }
    public string DisplayName { get; set; } = "";
    public int? Score { get; set; }
    public int? PreviousScore { get; set; }
    public string Tier { get; set; }
    public string TopIssueCategory { get; set; }
    public int TopIssueScore { get; set; }

    public DateTime? LastScanned { get; set; }
    public bool IsStale { get; set; }

    public int DuplicateScore { get; set; }
    public int MetadataScore { get; set; }
    public int FreshnessScore { get; set; }
    public int NamingScore { get; set; }
    public int NoiseScore { get; set; }

    public long TotalBytes { get; set; }
    public long ReclaimableBytes { get; set; }
    public long FileCount { get; set; }
    public double StaleContentPct { get; set; }
    public double Coverage { get; set; }
    /// <summary>
    /// Defaults to true, so a row counts as accessible unless something clears it.
    /// </summary>
    public bool HasAccess { get; set; } = true;

    // ── Activity tracking ─────────────────────────────────────────────
    // IsInactive: true when the site has no recent file activity.
    // LastActivity: the most recent file modification timestamp across all
    // libraries in this site. Null when no files have been scanned.
    public bool IsInactive { get; set; }
    public DateTime? LastActivity { get; set; }
}
