namespace FenneRia.Common.Models.Remediation;

/// <summary>A row of the <c>remediation_run</c> table — the ledger of an applied remediation plan.</summary>
public sealed record RemediationRunRecord
{
    /// <summary>The plan's <c>RemediationPlan.RunId</c> — the ledger row key.</summary>
    public string RunId { get; init; } = string.Empty;

    /// <summary>The profile the plan ran from — operator-facing naming and filtering.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>When the plan was computed and its actions began.</summary>
    public DateTimeOffset StartedUtc { get; init; }

    /// <summary>When the ledger row was stamped (<c>null</c> while the run is incomplete).</summary>
    public DateTimeOffset? FinishedUtc { get; init; }

    /// <summary>Who initiated the run — operator-facing provenance.</summary>
    public string RunBy { get; init; } = string.Empty;

    /// <summary>The score the plan was computed against.</summary>
    public int? ScoreBefore { get; init; }

    /// <summary>The score after actions executed, when scoring is wired.</summary>
    public int? ScoreAfter { get; init; }

    /// <summary>How many catalog rows the executed actions changed.</summary>
    public int ItemsChanged { get; init; }

    /// <summary>Byte-estimate of space actions executed reclaimed.</summary>
    public long ReclaimedBytes { get; init; }

    /// <summary>How many actions ended skipped or failed.</summary>
    public int Failures { get; init; }

    /// <summary>Lifecycle as stored (<c>started</c>/<c>completed</c>/<c>interrupted</c>/<c>partial</c>) — a row no longer in <c>started</c> is terminal and immutable.</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>The per-category action rows recorded for this run.</summary>
    public IReadOnlyList<RemediationRunActionRecord> Actions { get; init; } = Array.Empty<RemediationRunActionRecord>();
}
