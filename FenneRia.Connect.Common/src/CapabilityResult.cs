/*
 * Holds either a value or a CapabilityError. Success depends only on whether Error is null, so Ok
 * with a null value still counts as success.
 */
namespace FenneRia.Connect.Common;

public readonly struct CapabilityResult<T>
{
    private CapabilityResult(T? value, CapabilityError? error)
    {
        Value = value;
        Error = error;
    }

    public T? Value { get; }

    public CapabilityError? Error { get; }

    public bool IsSuccess => Error is null;

    public static CapabilityResult<T> Ok(T value)
        => new(value, null);

    public static CapabilityResult<T> Fail(CapabilityError error)
        => new(default, error);

    /// <summary>
    /// This overload builds the error itself and leaves its CorrelationId null.
    /// </summary>
    public static CapabilityResult<T> Fail(
        CapabilityErrorCode code,
        string message,
        bool retryable = false,
        string? remediationHint = null)
        => new(default, new CapabilityError(code, message, retryable, remediationHint));
}
