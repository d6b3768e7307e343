using System.Text.Json.Serialization;

namespace FenneRia.Models;

/// <summary>
/// Portable core primitives (no WPF/Mac/CLI dependency):
/// - ScoreTier/ScoreDimension: deterministic per-dimension power score contract
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScoreTier
{
    /// <summary>
    /// Same four tiers as ProtectionBand, but a separate type; keep both in the same order if they
    /// are mapped by name.
    /// </summary>
    Poor,
    Fair,
    Good,
    Excellent
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScoreDimension
{
    Duplicates,
    Metadata,
    Freshness,
    Naming,
    IndexNoise
}
