namespace FenneRia.Licensing.Common;

/// <summary>
/// Response DTO returned by the license service for validate and activate requests.
/// </summary>
public record LicenseResponse
{
    /// <summary>Whether the license is valid and active.</summary>
    public bool Valid { get; init; }

    /// <summary>License tier (Beta, Pro, or All).</summary>
    public LicenseTier Tier { get; init; }

    /// <summary>Current license status.</summary>
    public LicenseStatus Status { get; init; }

    /// <summary>Instance ID returned on successful activation.</summary>
    public string? InstanceId { get; init; }

    /// <summary>Expiry date of the license, if applicable.</summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>Customer email associated with the license.</summary>
    public string? CustomerEmail { get; init; }

    /// <summary>Customer name associated with the license.</summary>
    public string? CustomerName { get; init; }

    /// <summary>Human-readable error message when <see cref="Valid"/> is false.</summary>
    public string? Error { get; init; }

    /// <summary>Creates an invalid response with the specified error message.</summary>
    public static LicenseResponse Invalid(string error) => new() { Valid = false, Error = error };

    /// <summary>UTC timestamp the server stamped this response.</summary>
    public DateTime? SignedAtUtc { get; init; }

    /// <summary>
    /// HMAC-SHA256 signature over
    /// <c>licenseKey | instanceId | valid | tier | status | expiresAt | signedAtUtc |
    /// moduleClaimsSerialized</c>
    /// where <c>moduleClaimsSerialized</c> is <c>module:tier:expiresAt_or_empty</c> joined
    /// by <c>;</c> (or the empty string when no modules claim is present).
    /// </summary>
    public string? Signature { get; init; }

    /// <summary>Per-module license claims. Empty/null when talking to an older server.</summary>
    public IReadOnlyList<ModuleClaim>? Modules { get; init; }
}
