using System.Diagnostics.CodeAnalysis;

namespace FenneRia.Common.Models.Scan;

/// <summary>
/// A fatal failure that aborted the scan phase of some sync pair's run — the
/// enumeration of this pair's local or remote candidate set could not complete.
/// Distinct from a per-FILE failure inside the execute phase (one path, the rest of
/// the pair still proceeds): this is a single failure about a whole scan target, so a
/// caller rendering a per-pair status should see it as "this target couldn't even be
/// looked at" rather than as N file-level failures.
/// </summary>
public sealed record ScanTargetError
{
    /// <summary>Whether the failure is about the remote listing (credentials/endpoint/network on the remote side) or the local tree walk (unreadable directory/permission on the local side) — the two legs of the scan-phase enumeration.</summary>
    public required ScanTargetKind Kind { get; init; }

    /// <summary>
    /// Which scan TARGET this failure is about — the remote endpoint (listing
    /// failures) or the local root folder (tree-walk failures). Identifies the
    /// target, not the pair — a pair has both kinds of target at once, so a
    /// caller rendering a per-target error needs both this AND <see cref="Kind"/>
    /// to tell one apart from the other.
    /// </summary>
    public required string TargetId { get; init; }

    /// <summary>
    /// Machine-readable failure category, complementing <see cref="Message"/>
    /// (kept for logging/telemetry/back-compat) with a small closed vocabulary a
    /// UI can switch exhaustively on to render a stable, specific sentence instead
    /// of showing raw exception text.
    /// </summary>
    public required ScanTargetErrorCategory Category { get; init; }

    /// <summary>
    /// The HTTP status code the failing request returned, when a
    /// <c>System.Net.Http.HttpRequestException</c> carried one (its
    /// <c>StatusCode</c>) — e.g. <c>401</c>/<c>403</c>/<c>429</c>. Lets a caller
    /// tell WHICH 403 flavour apart (Google's per-user vs whole-project quota,
    /// both otherwise just "403") without re-parsing <see cref="Message"/>, which
    /// is exception text and not a stable vocabulary. Null when the failure
    /// carried no HTTP response at all (a timeout, a DNS failure).
    /// </summary>
    public int? HttpStatus { get; init; }

    /// <summary>
    /// The underlying exception's message text, captured at failure time. Kept
    /// for logging/telemetry/back-compat — it is exception text, not a stable
    /// vocabulary a UI should switch on (see <see cref="Category"/>).
    /// </summary>
    public required string Message { get; init; }

    /// <summary>When the failure was recorded — drives "X failed at HH:mm" rendering in whatever in-situ panel a caller chooses to show this in.</summary>
    public required System.DateTimeOffset OccurredAt { get; init; }
}
