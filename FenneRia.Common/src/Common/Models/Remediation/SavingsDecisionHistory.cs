namespace FenneRia.Common.Models.Remediation;

/// <summary>
/// Immutable audit record of a single decision state transition for a
/// <see cref="RemediationOutcome"/>. Each call to the decision endpoint
/// writes one row here, preserving the full audit trail.
/// </summary>
public sealed class SavingsDecisionHistory
{
    /// <summary>
    /// Zero until stored; one outcome can own many history rows, one per transition.
    /// </summary>
    public long Id { get; set; }

    /// <summary>FK to <c>RemediationOutcomes.Id</c>.</summary>
    public long RemediationOutcomeId { get; set; }

    /// <summary>The decision state applied in this transition.</summary>
    public SavingsDecisionState DecisionState { get; set; }

    /// <summary>UTC timestamp of the decision, as supplied by the caller.</summary>
    public DateTime DecidedAtUtc { get; set; }

    /// <summary>Authenticated identity of the actor who made the decision.</summary>
    public string DecidedByUserId { get; set; } = default!;

    /// <summary>Optional human-readable reason for the decision.</summary>
    public string? Reason { get; set; }

    /// <summary>Row insertion timestamp (server time).</summary>
    public DateTime CreatedAt { get; set; }
}
