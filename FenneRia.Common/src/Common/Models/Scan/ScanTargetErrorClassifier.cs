using System.Net;
using FenneRia.Common.Exceptions;
using System.Net.Http;

namespace FenneRia.Common.Models.Scan;

/// <summary>
/// Buckets a scan-time listing/walk exception into the closed
/// <see cref="ScanTargetErrorCategory"/> vocabulary, so a UI can map
/// <see cref="ScanTargetError.Category"/> straight to a hand-written, actionable
/// sentence instead of rendering the exception's English text verbatim.
/// Pure function of the exception, no diagnostics or logging of its own: the
/// caller is the one that already has the target/pair context to log with.
/// </summary>
public static class ScanTargetErrorClassifier
{
    /// <summary>
    /// Returns the <see cref="ScanTargetErrorCategory"/> for <paramref name="ex"/>.
    /// </summary>
    /// <param name="ex">The exception to classify.</param>
    /// <returns>The bucketed category.</returns>
    public static ScanTargetErrorCategory Classify(System.Exception ex)
    {
        // This is checked first, so an exception it recognizes is NetworkUnavailable even when it
        // is also an HttpRequestException or a cancellation that the arms below would bucket
        // differently.
        if (TransientNetworkFailure.Is(ex))
        {
            return ScanTargetErrorCategory.NetworkUnavailable;
        }

        if (ex is HttpRequestException http)
        {
            // An HttpRequestException without a StatusCode lands in Unknown via the default arm,
            // not in NetworkUnavailable.
            return ClassifyStatus(http.StatusCode);
        }

        // TaskCanceledException, which HttpClient throws on its own timeout, derives from this
        // type and lands here too.
        if (ex is System.OperationCanceledException)
        {
            // A timing-out CancellationToken and a genuine caller-initiated cancel are
            // not reliably distinguishable from the exception alone, and "Timeout" is
            // the less-wrong default for whatever this does end up recorded as.
            return ScanTargetErrorCategory.Timeout;
        }

        if (ex is System.TimeoutException)
        {
            return ScanTargetErrorCategory.Timeout;
        }

        return ScanTargetErrorCategory.Unknown;
    }

    /// <summary>
    /// The <see cref="HttpStatusCode"/> → category mapping.
    /// </summary>
    private static ScanTargetErrorCategory ClassifyStatus(HttpStatusCode? status)
    {
        // The 5xx range is 500 to 599 inclusive, so 503 gives SiteUnavailable. Other 4xx codes
        // such as 400 or 409 fall to Unknown.
        return status switch
        {
            HttpStatusCode.Forbidden => ScanTargetErrorCategory.PermissionDenied,
            HttpStatusCode.TooManyRequests => ScanTargetErrorCategory.Throttled,
            HttpStatusCode.NotFound => ScanTargetErrorCategory.NotFound,
            HttpStatusCode.Unauthorized => ScanTargetErrorCategory.TokenExpired,

            HttpStatusCode.RequestTimeout => ScanTargetErrorCategory.Timeout,
            var code when code is >= HttpStatusCode.InternalServerError and <= (HttpStatusCode)599
                => ScanTargetErrorCategory.SiteUnavailable,

            // Covers both "no response at all" (a null StatusCode) and a status code
            // this vocabulary has no honest bucket for.
            _ => ScanTargetErrorCategory.Unknown
        };
    }
}
