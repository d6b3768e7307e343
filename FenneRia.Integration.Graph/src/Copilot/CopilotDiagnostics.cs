using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenneRia.Integration.Graph.Copilot;

/// <summary>
/// One <c>attributions[]</c> entry. The attribution carries no explicit signal for where the
/// grounding content lives, so <see cref="Origin"/> classifies it inline from the
/// <see cref="SeeMoreWebUrl"/> host. Each consumer interprets the value against whatever
/// trust / logging / de-duplication model it uses.
/// </summary>
public sealed record CopilotAttribution(
    string Source,
    string Type,
    string ProviderDisplayName,
    string SeeMoreWebUrl,
    string ImageWebUrl,
    string ImageFavIcon)
{
    /// <summary>
    /// Heuristic classification by <see cref="SeeMoreWebUrl"/> host alone. Matches the
    /// SharePoint root family — <c>*.sharepoint.com</c> and <c>*.sharepoint.us</c>:
    /// <list type="bullet">
    ///   <item><description>Commercial — <c>contoso.sharepoint.com</c></description></item>
    ///   <item><description>GCC and DoD — <c>contoso.sharepoint.us</c></description></item>
    /// </list>
    /// Returns <see cref="CopilotAttributionOrigin.Unknown"/> when the property is null/empty
    /// or carries a URL the URI parser cannot resolve; never throws on a malformed value from upstream.
    /// </summary>
    public CopilotAttributionOrigin Origin
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SeeMoreWebUrl))
            {
                return CopilotAttributionOrigin.Unknown;
            }

            // Requiring an absolute URI sends relative or scheme-less values to Unknown rather
            // than External, so only a resolvable host is ever judged outside the organisation.
            if (!Uri.TryCreate(SeeMoreWebUrl, UriKind.Absolute, out Uri? uri))
            {
                return CopilotAttributionOrigin.Unknown;
            }

            string host = uri.Host;
            // Only a host ending in ".sharepoint.com" or ".sharepoint.us" counts as Tenant; the
            // leading dot means a bare "sharepoint.com" host has no label before it and is classed
            // External.
            if (!host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase)
                && !host.EndsWith(".sharepoint.us", StringComparison.OrdinalIgnoreCase))
            {
                return CopilotAttributionOrigin.External;
            }

            return CopilotAttributionOrigin.Tenant;
        }
    }
}

/// <summary>
/// Error block of the chat response, including <c>error.innerError.*</c>. The inner code is
/// surfaced separately from the wrapper code so a routing key like InnerCode="ErrorAccessDenied"
/// can drive a uniform access-denied branch independent of generic outer Graph wrapper codes.
/// </summary>
public sealed record CopilotGraphError(
    string Code,
    string Message,
    string InnerCode,
    string RequestId,
    string Date)
{
    /// <summary>
    /// Parse a raw response body into a <see cref="CopilotGraphError"/>.
    /// Returns null when the body isn't an error envelope or doesn't parse as JSON.
    /// </summary>
    public static CopilotGraphError? TryParse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(raw);
            // Valid JSON without an "error" property is not an error envelope and yields null,
            // same as an unparseable body.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("error", out JsonElement root)
                || root.ValueKind != JsonValueKind.Object) return null;

            string? innerCode = null;
            string? requestId = null;
            string? date = null;
            // The inner fields are read only when innerError is a JSON object; any other shape
            // leaves InnerCode, RequestId and Date null.
            if (root.TryGetProperty("innerError", out JsonElement inner) && inner.ValueKind == JsonValueKind.Object)
            {
                innerCode = inner.TryGetProperty("code", out JsonElement ic) ? ic.GetString() : null;
                requestId = inner.TryGetProperty("request-id", out JsonElement rid) ? rid.GetString() : null;
                date = inner.TryGetProperty("date", out JsonElement d) ? d.GetString() : null;
            }

            // Outer code and message are read after the inner block, and each stays null when its
            // property is absent.
            string? code = root.TryGetProperty("code", out JsonElement c) ? c.GetString() : null;
            string? message = root.TryGetProperty("message", out JsonElement m) ? m.GetString() : null;

            return new CopilotGraphError(code!, message!, innerCode!, requestId!, date!);
        }
        catch (JsonException)
        {
            // Malformed body; the caller can still classify by status code.
            return null;
        }
    }
}

/// <summary>
/// Per-call diagnostics for triage, kept regardless of success.
/// request-id and elapsed time alone resolve most support tickets.
/// </summary>
public sealed record CopilotResponseDiagnostics(
    string? ClientRequestId,
    string? RequestId,
    string? EchoedClientRequestId,
    string? RetryAfterSeconds,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Build a <see cref="CopilotResponseDiagnostics"/> from an HTTP response message and
    /// the client-supplied correlation GUID. Pulls the <c>request-id</c> and
    /// <c>client-request-id</c> header echoes plus <c>Retry-After</c> when present.
    /// </summary>
    public static CopilotResponseDiagnostics From(
        System.Net.Http.HttpResponseMessage response,
        string? clientRequestId,
        TimeSpan elapsed)
    {
        // The server request-id is read alongside the echoed client-request-id so the two can be
        // matched when tracing a call.
        string? requestId = Header(response, "request-id");
        string? echoed = Header(response, "client-request-id");
        // Retry-After may be a delay or an HTTP date; only the delay form has a Delta, formatted
        // as whole seconds (29.6 s becomes "30"), while the date form falls back to the raw header
        // text.
        string? retryAfter = response.Headers.RetryAfter?.Delta?.TotalSeconds is double dsec
            ? dsec.ToString("F0")
            : Header(response, "Retry-After");

        return new CopilotResponseDiagnostics(clientRequestId, requestId, echoed, retryAfter, elapsed);
    }

    /// <summary>
    /// A header sent several times is joined with commas into one string; an absent header yields
    /// null, not an empty string.
    /// </summary>
    private static string? Header(System.Net.Http.HttpResponseMessage r, string name)
        => r.Headers.TryGetValues(name, out IEnumerable<string>? vals) ? string.Join(",", vals) : null;
}

/// <summary>
/// Outcome of a <see cref="ICopilotChatService"/> action call. Use <see cref="Success"/>
/// to branch; the other fields stay populated even on success so telemetry doesn't drop
/// info behind an exception path.
/// </summary>
public sealed record CopilotChatResult<T>(
    bool Success,
    System.Net.HttpStatusCode? StatusCode,
    string? RawBody,
    CopilotResponseDiagnostics? Diagnostics,
    T? Value,
    CopilotGraphError? Error,
    string? TransportError,
    string? ParseError,
    CopilotFailureReason Reason)
{
    /// <summary>
    /// A success can still carry a parse error, letting a 2xx body that only partly deserialised
    /// keep its raw text and diagnostics.
    /// </summary>
    public static CopilotChatResult<T> Ok(
        System.Net.HttpStatusCode status,
        string raw,
        CopilotResponseDiagnostics diag,
        T value,
        string? parseError)
        => new(true, status, raw, diag, value, null, null, parseError, CopilotFailureReason.None);

    /// <summary>
    /// The failure reason comes from the status code alone; the parsed error block, including
    /// InnerCode, does not change it.
    /// </summary>
    public static CopilotChatResult<T> Failed(
        System.Net.HttpStatusCode status,
        string? raw,
        CopilotResponseDiagnostics diag,
        CopilotGraphError? error)
        => new(false, status, raw, diag, default, error, null, null, ClassifyStatus(status));

    /// <summary>
    /// No response arrived, so status, body and server headers are null; diagnostics keep only the
    /// client correlation id and elapsed time.
    /// </summary>
    public static CopilotChatResult<T> Transport(
        string message,
        string? clientRequestId,
        TimeSpan elapsed,
        CopilotFailureReason reason)
        => new(false, null, null,
               new CopilotResponseDiagnostics(clientRequestId, null, null, null, elapsed),
               default, null, message, null, reason);

    /// <summary>
    /// Refused calls carry no status or diagnostics at all, and the message is stored in the
    /// TransportError slot.
    /// </summary>
    public static CopilotChatResult<T> Refused(CopilotFailureReason reason, string message)
        => new(false, null, null, null, default, null, message, null, reason);

    /// <summary>
    /// Maps an HTTP status code to a coarse <see cref="CopilotFailureReason"/>. Anything
    /// outside the explicitly listed bands falls through to <see cref="CopilotFailureReason.Unclassified"/>
    /// — the raw body / error block carries the actual signal.
    /// </summary>
    private static CopilotFailureReason ClassifyStatus(System.Net.HttpStatusCode status) => (int)status switch
    {
        400 => CopilotFailureReason.BadRequest,
        401 => CopilotFailureReason.Unauthenticated,
        403 => CopilotFailureReason.Forbidden,
        404 => CopilotFailureReason.NotFound,
        429 => CopilotFailureReason.Throttled,
        504 => CopilotFailureReason.GatewayTimeout,
        >= 500 and < 600 => CopilotFailureReason.ServerError,
        _ => CopilotFailureReason.Unclassified,
    };
}

/// <summary>
/// Provides helper functions for redacting sensitive information from Copilot Chat responses 
/// before logging or storage: bearer tokens (such as "tempauth" query parameters) and
/// sharing / guest-access link URLs inside "webUrl" properties.
/// </summary>
public static partial class CopilotDiagnostics
{
    /// <summary>
    /// Replaces bearer tokens in a response body (tempauth=... query params)
    /// with <c>tempauth=&lt;redacted&gt;</c>, and sharing-link URLs in "webUrl" values
    /// with <c>&lt;redacted&gt;</c>. Use before logging or storing raw bodies.
    /// </summary>
    public static string RedactBearerTokens(string? body)
    {
        // Null or empty input returns an empty string, so callers can log the result without a
        // null check.
        if (string.IsNullOrEmpty(body)) return string.Empty;

        // Bearer tokens appear in three shapes: raw `tempauth=...`, percent-encoded
        // `tempauth%3D...`, or HTML-entity `tempauth&#61;...`. All three route through one
        // alternation anchored on the prefix.
        string redacted = TempAuthPattern().Replace(body, "${1}<redacted>");

        // Token redaction runs first, so a sharing URL that also carries tempauth is already
        // masked before the whole webUrl value is replaced.
        return SharingLinkPattern().Replace(redacted, "${1}<redacted>");
    }

    /// <summary>
    /// Matches any of the three encodings for the Copilot Chat auth-token query
    /// param: raw <c>tempauth=</c>, percent-encoded <c>tempauth%3D</c>, or HTML-escaped
    /// <c>tempauth&amp;#61;</c>. The token body runs up to a quote, <c>&amp;</c>,
    /// backslash or whitespace.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        "(tempauth(?:=|%3D|&#61;))[^\"&\\\\\\s]+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex TempAuthPattern();

    /// <summary>
    /// Matches an https URL inside a "webUrl" property whose path carries a sharing-link
    /// marker (<c>/:x:/</c> style) or the <c>/_layouts/15/guestaccess.aspx</c> guest-access
    /// page. Group 1 keeps the property prefix; the URL up to the closing quote is replaced.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        "(\"webUrl\"\\s*:\\s*\")https://[^\"]*(?:/:[a-z]:/|/_layouts/15/guestaccess\\.aspx)[^\"]*",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex SharingLinkPattern();
}
