namespace FenneRia.Connect.Common;

/// <summary>
/// Error payload for clients; Retryable tells callers whether repeating the same call may succeed.
/// </summary>
public sealed record CapabilityError(
    CapabilityErrorCode Code,
    string Message,
    bool Retryable,
    string? RemediationHint = null,
    string? CorrelationId = null);
