using System.Net.Http;
using System.Net.Sockets;

namespace FenneRia.Common.Exceptions;

/// <summary>
/// Recognizes thrown network exceptions that warrant a retry — transport failures carried by an
/// <see cref="HttpRequestException"/> that has no HTTP status. An unknown request error counts only
/// when it carries a raw <see cref="IOException"/>/<see cref="SocketException"/> inner.
/// </summary>
public static class TransientNetworkFailure
{
    /// <summary>Whether <paramref name="ex"/> is a thrown network exception worth retrying.</summary>
    /// <param name="ex">The exception to classify.</param>
    public static bool Is(Exception ex)
    {
        // Transient only when no HTTP status is carried and the request error is a name-resolution,
        // connection, secure-connection or ended-response failure, or an unknown error with a
        // transport-layer inner exception.
        if (ex is HttpRequestException { StatusCode: null } httpEx)
            return httpEx.HttpRequestError is HttpRequestError.ResponseEnded
                    or HttpRequestError.ConnectionError
                    or HttpRequestError.NameResolutionError
                    or HttpRequestError.SecureConnectionError
                || (httpEx.HttpRequestError == HttpRequestError.Unknown && HasTransportInner(httpEx));

        // Any other exception, including an HttpRequestException that carries a status such as 429
        // or 503, is not treated as transient here.
        return false;
    }

    /// <summary>Whether <paramref name="ex"/> carries any transport-layer (<see cref="IOException"/>/<see cref="SocketException"/>) inner exception.</summary>
    /// <param name="ex">The exception to inspect.</param>
    private static bool HasTransportInner(Exception ex)
    {
        // Walks the whole InnerException chain, not just the direct inner, so a socket or IO
        // failure wrapped by another layer still counts as transport; an empty chain yields false.
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
        {
            // SocketException derives from IOException in .NET, so the second test is covered by
            // the first.
            if (inner is IOException or SocketException)
                return true;
        }

        return false;
    }
}
