namespace FenneRia.Connect.Common;

// Per-request context that threads observability and safety state through every tool
// handler.
public sealed record CapabilityContext(
    string CorrelationId,
    string? ClientName = null,
    /// <summary>Optional client version string.</summary>
    string? ClientVersion = null,
    bool DryRun = false);
