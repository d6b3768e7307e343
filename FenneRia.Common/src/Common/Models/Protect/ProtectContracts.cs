namespace FenneRia.Common.Models.Protect;

/// <summary>
/// Filter for <see cref="IProtectViewService.ListFindingsAsync"/>. A null status/severity means "any".
/// </summary>
public sealed class ProtectFindingQuery
{
    /// <summary>Status filter, or null for any status.</summary>
    public FindingStatus? Status { get; init; }

    /// <summary>
    /// Severity filter; null matches any severity.
    /// </summary>
    public FindingSeverity? Severity { get; init; }

    /// <summary>Site id filter.</summary>
    public string? SiteId { get; init; }

    /// <summary>Free-text search.</summary>
    public string? Search { get; init; }
}

/// <summary>
/// Result of probing whether a finding can be remediated.
/// </summary>
public sealed class RemediationCheck
{
    /// <summary>True when the finding can be remediated.</summary>
    public bool CanRemediate { get; init; }

    /// <summary>
    /// Why remediation is not possible.
    /// </summary>
    public string Reason { get; init; } = "";

    /// <summary>Human-friendly descriptor summary.</summary>
    public string? Descriptor { get; init; }
}

/// <summary>
/// Outcome of remediating one finding.
/// </summary>
public sealed class RemediationResult
{
    /// <summary>True when the change was applied.</summary>
    public bool Succeeded { get; init; }

    /// <summary>The finding's status after remediation.</summary>
    public FindingStatus NewStatus { get; init; }

    /// <summary>Status message describing the outcome.</summary>
    public string Message { get; init; } = "";
}

/// <summary>
/// Extensions for <see cref="ProtectExportFormat"/>.
/// </summary>
public static class ProtectExportFormatExtensions
{
    /// <summary>
    /// File extension for the export format, without the leading dot.
    /// </summary>
    public static string FileExtension(this ProtectExportFormat format) => format switch
    {
        ProtectExportFormat.Csv => "csv",
        ProtectExportFormat.Json => "json",
        ProtectExportFormat.Markdown => "md",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unknown export format."),
    };
}
