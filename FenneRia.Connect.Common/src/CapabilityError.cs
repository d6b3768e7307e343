/*
 * Describes a failed capability call: an error code, a message, whether retrying may help, and an
 * optional remediation hint and correlation id.
 */
namespace FenneRia.Connect.Common;

public sealed record CapabilityError
{
    public CapabilityError(
        CapabilityErrorCode code,
        string message,
        bool retryable = false,
        string? remediationHint = null,
        string? correlationId = null)
    {
        Code = code;
        Message = message;
        Retryable = retryable;
        RemediationHint = remediationHint;
        CorrelationId = correlationId;
    }

    public CapabilityErrorCode Code { get; init; }

    public string Message { get; init; }

    /// <summary>
    /// Defaults to false, so a caller must opt in to marking an error as worth retrying.
    /// </summary>
    public bool Retryable { get; init; }

    public string? RemediationHint { get; init; }

    public string? CorrelationId { get; init; }
}
