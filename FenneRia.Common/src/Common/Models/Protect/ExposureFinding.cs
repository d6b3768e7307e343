using System.Text.Json.Serialization;

namespace FenneRia.Common.Models.Protect;

/// <summary>
/// One finding produced by the exposure rule engine.
/// Every finding cites its evidence — no finding is created from
/// an invented input (spec §11 invariant #1).
/// </summary>
public sealed class ExposureFinding
{
    /// <summary>
    /// Create always gives a new Guid, so re-evaluating the same grant yields a distinct finding
    /// each time.
    /// </summary>
    public Guid Id { get; init; }

    public Guid ScanRunId { get; init; }
    public string RuleId { get; init; } = default!;

    /// <summary>
    /// Private setter: only the factories set severity, so it always agrees with the score band
    /// given to Create.
    /// </summary>
    public FindingSeverity Severity { get; private set; }
    /// <summary>
    /// Changed only through TransitionTo after construction; Create always starts at Open.
    /// </summary>
    public FindingStatus Status { get; private set; }
    public string Title { get; init; } = default!;
    public string Explanation { get; init; } = default!;

    /// <summary>Raw 0–100 score before severity band mapping.</summary>
    public int Score { get; init; }

    public EvidenceReliability Reliability { get; init; }
    public RemediationSupport RemediationSupport { get; init; }

    /// <summary>
    /// Evidence references cited by this finding.
    /// </summary>
    public IReadOnlyList<ApiEvidenceRef> EvidenceRefs { get; init; } = new List<ApiEvidenceRef>();

    public DateTimeOffset FirstObservedAt { get; init; }
    /// <summary>
    /// Only RecordObservation moves this forward, so it never goes back in time after construction.
    /// </summary>
    public DateTimeOffset LastObservedAt { get; private set; }

    /// <summary>Ownership string for this finding, if one has been assigned.
    /// </summary>
    public string? Owner { get; private set; }

    /// <summary>
    /// Optional disclaimer shown in the UI alongside the finding.
    /// E.g. "Link redemption/search behavior is not verified."
    /// </summary>
    public string? LimitationText { get; init; }

    // Resource pointers — nullable because not every rule targets a single resource.

    public string? SiteId { get; init; }
    public string? DriveId { get; init; }
    public string? ItemId { get; init; }
    public string? PermissionId { get; init; }

    /// <summary>
    /// Static factory — enforces invariant #1 (≥1 evidence ref) at construction time.
    /// Throws <see cref="ArgumentException"/> if <paramref name="evidence"/> is null or empty.
    /// Sets <c>FirstObservedAt = LastObservedAt = observedAt</c> and <c>Status = Open</c>.
    /// </summary>
    public static ExposureFinding Create(
        Guid scanRunId,
        string ruleId,
        string title,
        ExposureScoreResult score,
        EvidenceReliability reliability,
        RemediationSupport remediationSupport,
        IReadOnlyList<ApiEvidenceRef> evidence,
        DateTimeOffset observedAt,
        string? limitationText = null,
        string? siteId = null,
        string? driveId = null,
        string? itemId = null,
        string? permissionId = null)
    {
        // Rule id is checked before evidence so the evidence error message can name the rule.
        ArgumentException.ThrowIfNullOrWhiteSpace(ruleId);
        ArgumentNullException.ThrowIfNull(score);

        // Invariant #1: no finding may be created from an invented input.
        // Every finding must cite at least one evidence reference.
        if (evidence is null || evidence.Count == 0)
            throw new ArgumentException(
                $"ExposureFinding '{ruleId}' must cite at least one evidence reference (spec §11 invariant #1).",
                nameof(evidence));

        // Invariant #2: every evidence ref must identify its source system.
        foreach (var e in evidence)
        {
            // Whitespace-only source names are rejected as well as null or empty ones.
            if (string.IsNullOrWhiteSpace(e.SourceSystem))
                throw new ArgumentException(
                    $"Each evidence reference for '{ruleId}' must identify its source system (spec §11 invariant #2).",
                    nameof(evidence));
        }

        // Evidence is copied with ToList, so later changes to the caller's list do not alter the
        // finding.
        return new ExposureFinding
        {
            Id = Guid.NewGuid(),
            ScanRunId = scanRunId,
            RuleId = ruleId,
            Title = title,
            Score = score.Score,
            Severity = score.Severity,
            Explanation = score.Explanation,
            Reliability = reliability,
            RemediationSupport = remediationSupport,
            EvidenceRefs = evidence.ToList(),
            Status = FindingStatus.Open,
            FirstObservedAt = observedAt,
            LastObservedAt = observedAt,
            LimitationText = limitationText,
            SiteId = siteId,
            DriveId = driveId,
            ItemId = itemId,
            PermissionId = permissionId,
        };
    }

    /// <summary>
    /// Reconstructs an <see cref="ExposureFinding"/> from persistent storage.
    /// Unlike <see cref="Create"/>, this factory bypasses invariant checks because
    /// the data was already validated when originally created. No side effects.
    /// </summary>
    public static ExposureFinding Hydrate(
        Guid id,
        Guid scanRunId,
        string ruleId,
        FindingSeverity severity,
        FindingStatus status,
        string title,
        string explanation,
        int score,
        EvidenceReliability reliability,
        RemediationSupport remediationSupport,
        IReadOnlyList<ApiEvidenceRef> evidence,
        DateTimeOffset firstObservedAt,
        DateTimeOffset lastObservedAt,
        string? limitationText,
        string? siteId,
        string? driveId,
        string? itemId,
        string? permissionId,
        string? owner = null)
    {
        // Evidence list is kept by reference here, unlike Create, so the caller must not mutate it
        // afterward.
        return new ExposureFinding
        {
            Id = id,
            ScanRunId = scanRunId,
            RuleId = ruleId,
            Severity = severity,
            Status = status,
            Title = title,
            Explanation = explanation,
            Score = score,
            Reliability = reliability,
            RemediationSupport = remediationSupport,
            EvidenceRefs = evidence,
            FirstObservedAt = firstObservedAt,
            LastObservedAt = lastObservedAt,
            LimitationText = limitationText,
            SiteId = siteId,
            DriveId = driveId,
            ItemId = itemId,
            PermissionId = permissionId,
            Owner = owner,
        };
    }

    /// <summary>
    /// Updates <see cref="LastObservedAt"/> if <paramref name="observedAt"/> is more recent.
    /// </summary>
    public void RecordObservation(DateTimeOffset observedAt)
    {
        // Older or equal timestamps are ignored, so replaying scans out of order cannot shrink the
        // observed window.
        if (observedAt > LastObservedAt)
            LastObservedAt = observedAt;
    }

    /// <summary>Transitions the finding to a new <see cref="FindingStatus"/>.</summary>
    public void TransitionTo(FindingStatus status)
    {
        // Any status may follow any other; no transition order is enforced here.
        Status = status;
    }

    /// <summary>Assigns an ownership string to this finding.</summary>
    public void AssignOwner(string? owner)
    {
        // Null clears the owner.
        Owner = owner;
    }
}
