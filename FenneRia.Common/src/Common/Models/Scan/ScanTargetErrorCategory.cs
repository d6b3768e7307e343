namespace FenneRia.Common.Models.Scan;

/// <summary>
/// Operator-facing buckets a failed scan target's raw error message is sorted into for display
/// (#55). Distinct from <c>Common.Exceptions.TransientNetworkFailure</c>, which marks runtime
/// transience for the retry policy — this names what the failure <i>means</i> in user terms.
/// </summary>
public enum ScanTargetErrorCategory
{
    /// <summary>No known keyword matched the message; the message itself is carried alongside.</summary>
    Unknown,

    /// <summary>401/403-shaped failure — the signed-in account isn't authorized for the target.</summary>
    PermissionDenied,

    /// <summary>429 rate-limit response.</summary>
    Throttled,

    /// <summary>A server-side failure — the site is unavailable.</summary>
    SiteUnavailable,

    /// <summary>A call timed out.</summary>
    Timeout,

    /// <summary>404 — the target no longer exists or its path moved.</summary>
    NotFound,

    /// <summary>Background token refresh failed (#61).</summary>
    TokenExpired,

    /// <summary>The machine or network itself isn't reachable.</summary>
    NetworkUnavailable
}
