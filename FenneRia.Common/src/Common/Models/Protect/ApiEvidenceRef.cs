namespace FenneRia.Common.Models.Protect;

/// <summary>
/// SourceSystem and EndpointClass are unchecked free-form strings, so producers must agree on
/// spelling. Only Reliability is a closed set.
/// </summary>
public sealed record ApiEvidenceRef(
    /// Why: API evidence can come from probes, cached inventories, or live Graph calls.
    string SourceSystem,
    /// Why: Evidence class lets risk classifiers reason without needing endpoint-specific branches everywhere.
    string EndpointClass,
    /// Why: Re-scan comparison depends on knowing when each observed API shape was captured.
    DateTimeOffset ObservedAt,
    /// Why: Risk and completeness must distinguish observed facts from inferred guidance or failed probes.
    EvidenceReliability Reliability,
    /// Why: Raw detail is optional because evidence references should never require permission-sensitive response dumps.
    string? RawDetail = null);
