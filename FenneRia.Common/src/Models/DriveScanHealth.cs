using System;

namespace FenneRia.Models;

/// <summary>
/// A drive's scan-health state, observed from its latest scan history entry and the
/// last scan that actually produced results. BE-84: this is what lets a stale-but-cached
/// total be told apart from a live one, and pairs the on-demand total with its
/// possibly-older companion counts (backlog item 91 W1).
/// </summary>
public sealed class DriveScanHealth
{
    /// <summary>
    /// The default is empty rather than null, so serialised output always carries a string.
    /// </summary>
    public string DriveId { get; set; } = "";

    /// <summary>
    /// The latest scan's terminal status ("Completed", "Failed", ...); null when the
    /// drive has never been scanned.
    /// </summary>
    public string? LastScanStatus { get; set; }

    /// <summary>
    /// The transport category of the latest scan's error, when it ended in one.
    /// </summary>
    public FenneRia.Common.Models.Scan.ScanTargetErrorCategory? LastErrorCategory { get; set; }

    /// <summary>
    /// This can be later than LastSuccessfulScanAt. When it is, the cached counts predate the
    /// failure.
    /// </summary>
    public DateTime? LastErrorAt { get; set; }

    /// <summary>
    /// When the most recent Completed scan finished — the age of the counts the `total`
    /// fallback is read from.
    /// </summary>
    public DateTime? LastSuccessfulScanAt { get; set; }
}
