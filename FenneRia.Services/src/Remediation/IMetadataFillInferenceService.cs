using FenneRia.Persistence;
using FenneRia.Persistence.Data;
using FenneRia.Services;

namespace FenneRia.Services.Services.Remediation;

public interface IMetadataFillInferenceService
{
    /// <summary>
    /// scopePath defaults to null.
    /// </summary>
    IReadOnlyList<MetadataFillProposal> GetProposals(string driveId, string scopePath = null);
}

public enum MetadataFillOutcomeStatus
{
    /// <summary>Written.</summary>
    Filled,

    /// <summary>Left untouched — below confidence and not approved.</summary>
    SkippedLowConfidence,

    /// <summary>Approved by a reviewer, then excluded — never written. Told apart from a
    /// write failure so this is not reported as an error.</summary>
    ExcludedByReviewer,

    /// <summary>The write was attempted and failed.</summary>
    Failed,
}

/// <summary>
/// Both values are fractions of agreeing files. For example, 8 of 10 agreeing gives 0.8, which
/// meets the auto-propose bar, while 6 of 10 gives 0.6, above the floor but below the bar.
/// </summary>
public static class MetadataFillThresholds
{
    /// <summary>Decisive agreement for auto-proposal: most files agree by 4:1.</summary>
    public const double AutoProposeConfidence = 0.8;

    /// <summary>A strict majority is the floor for anything worth showing at all.</summary>
    public const double MinimumMajority = 0.5;
}
