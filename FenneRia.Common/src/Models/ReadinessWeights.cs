using System.Collections.Generic;

namespace FenneRia.Models;

/// <summary>
/// One weighted input into the composite readiness score: the dimension it is
/// read from and how much that dimension carries in the composite.
/// </summary>
public sealed record ReadinessFactor(
    /// <summary>Stable key for markup and analytics: "duplicate", "metadata", …</summary>
    string Key,

    /// <summary>The score's own wording for it, so the breakdown and the score
    /// can never disagree.</summary>
    string Label,

    /// <summary>The <c>scores</c> key this factor is read from — the bag
    /// <c>ReadinessScoringService</c> writes per-dimension percentages into.</summary>
    string DimensionName,

    /// <summary>Fraction of the composite, 0–1.</summary>
    double Weight);

/// <summary>
/// The weights of the composite readiness score's dimensions.
/// </summary>
public static class ReadinessWeights
{
    /// <summary>
    /// The five weights sum to Total: 0.30 + 0.25 + 0.20 + 0.15 + 0.10 = 1.0. Raising one means
    /// lowering another, or the composite leaves the 0–100 range.
    /// </summary>
    public const double Duplicates = 0.30;
    public const double Metadata = 0.25;
    public const double Freshness = 0.20;
    public const double Naming = 0.15;
    public const double IndexNoise = 0.10;

    /// <summary>A score counts as heavily weighted when it carries at least this
    /// much of the composite (duplicates' 30% sits above it; naming's 15% and
    /// index noise's 10% sit below).</summary>
    public const double HeavilyWeightedThreshold = 0.20;

    public const double Total = 1.0;

    /// <summary>
    /// This is the weight left when metadata is left out. Dividing by it rescales the rest, e.g.
    /// duplicates 0.30 / 0.75 = 0.40.
    /// </summary>
    public const double TotalWithoutMetadata = Total - Metadata; // = 0.75

    /// <summary>
    /// The weight for a readiness dimension name.
    /// </summary>
    /// <remarks>
    /// Throws on an unrecognised name rather than returning a zero weight.
    /// </remarks>
    public static double WeightForDimension(string dimensionName)
    {
        // Factors is declared below this method, but static field initialisers run before any
        // static member is used, so it is already populated here.
        foreach (var factor in Factors)
        {
            // Matching is ordinal and case-sensitive, and it is done on DimensionName, not Key, so
            // "noise" and "index noise" both miss "Index Noise".
            if (string.Equals(factor.DimensionName, dimensionName, System.StringComparison.Ordinal))
            {
                return factor.Weight;
            }
        }

        // Throwing stops an unknown dimension from silently adding zero to the composite.
        throw new System.ArgumentOutOfRangeException(
            nameof(dimensionName),
            dimensionName,
            "Not a readiness dimension. The composite has exactly five weighted dimensions " +
            "(see ReadinessWeights.Factors); a new one must be given a weight there, which is a " +
            "product decision about the scoring model, not a call-site default.");
    }

    /// <summary>
    /// The five weighted dimensions, in the order the composite folds them.
    /// </summary>
    public static readonly IReadOnlyList<ReadinessFactor> Factors = new[]
    {
        new ReadinessFactor("duplicate", "Duplicate Content", "Duplicates", Duplicates),
        new ReadinessFactor("metadata", "Metadata Quality", "Metadata", Metadata),
        new ReadinessFactor("freshness", "Content Freshness", "Freshness", Freshness),
        new ReadinessFactor("naming", "Naming Quality", "Naming", Naming),
        new ReadinessFactor("noise", "Index Noise", "Index Noise", IndexNoise),
    };
}
