/*
 * Values-only navigation state for one library: its ids, index state, progress, age, coverage and
 * drive size details.
 */
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Unified per-library navigation state.
/// </summary>
public class NavItemStateData
{
    public string DriveId { get; set; } = "";
    public string SiteId { get; set; } = "";
    public string ListId { get; set; } = "";
    public IndexState State { get; set; }
    public int ProgressPct { get; set; }
    public double AgePct { get; set; }
    public DateTime? LastScanned { get; set; }
    public int CoveragePct { get; set; }
    public string ErrorCategory { get; set; }
    public bool HasDrift { get; set; }
    /// <summary>
    /// These counts are nullable, so an unknown value stays distinct from zero.
    /// </summary>
    public long? ItemCount { get; set; }
    public long? QuotaUsedBytes { get; set; }
    public string DriveLastModifiedDateTime { get; set; }
}
