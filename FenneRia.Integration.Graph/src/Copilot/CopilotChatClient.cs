using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FenneRia.Integration.Graph.Auth;

namespace FenneRia.Integration.Graph.Copilot;

// ---------------------------------------------------------------------------
// Copilot Chat Service (beta)
//
//   POST /beta/copilot/conversations                 create, body {}
//   POST /beta/copilot/conversations/{conversationId}/chat
//
//   scoping:   intended for a SIGNED-IN USER. Calls made with an application
//              token are refused before any request is sent.
// ---------------------------------------------------------------------------

/// <summary>
/// Client for the Microsoft 365 Copilot Chat Service beta API
/// (<c>/beta/copilot/conversations</c>).
///
/// <para>It does not use the Graph SDK: inject a token provider and, optionally,
/// supply our own <see cref="HttpClient"/>.</para>
///
/// <para><b>User-delegated only.</b> An app-only token is refused with
/// <see cref="CopilotFailureReason.AppOnlyToken"/> and no request is sent.</para>
///
/// <para><b>The long call.</b> <see cref="ChatAsync"/> is synchronous and can
/// take a long time. Every request carries a fresh <c>client-request-id</c>
/// header, which is returned in the result diagnostics.</para>
/// </summary>
public sealed class CopilotChatClient : ICopilotChatClient, IDisposable
{
    /// <summary>Graph beta root the Copilot Chat Service is hosted on.</summary>
    public const string GraphBetaRoot = "https://graph.microsoft.com/beta";

    /// <summary>Relative path for conversation creation and listing.</summary>
    public const string ConversationsPath = "/copilot/conversations";

    /// <summary>Absolute Graph beta URL for conversation creation and listing.</summary>
    public static string ConversationsUrl => GraphBetaRoot + ConversationsPath;

    /// <summary>
    /// Absolute URL for sending a turn in <paramref name="conversationId"/>.
    /// Exposed so callers can confirm the exact endpoint this client will hit.
    /// </summary>
    public static string ChatUrl(string conversationId) =>
        ConversationsUrl + "/" + Uri.EscapeDataString(conversationId) + "/chat";

    private readonly IGraphAccessTokenProvider _tokenProvider;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <param name="tokenProvider">Must supply a user-delegated token.</param>
    /// <param name="http">
    /// Optional; a default instance is created (and owned) if omitted. The
    /// default carries a generous 5-minute timeout because
    /// <see cref="ChatAsync"/> is a deliberately long, synchronous call.
    /// </param>
    public CopilotChatClient(IGraphAccessTokenProvider tokenProvider, HttpClient? http = null)
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        // Ownership is decided once: an injected HttpClient is never disposed here, so its
        // lifetime and Timeout stay under the caller's control.
        _ownsHttp = http is null;
        // The owned client's 5-minute timeout is the limit behind ClientTimeout results. An
        // injected client brings its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    // -----------------------------------------------------------------------
    // Public operations
    // -----------------------------------------------------------------------

    /// <summary>
    /// Create a new conversation: POST /beta/copilot/conversations.
    /// The API takes an empty JSON object body.
    /// </summary>
    public Task<CopilotChatResult<CopilotConversationRef>> CreateConversationAsync(
        CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, ConversationsUrl, "{}", ParseConversationRef, ct);

    /// <summary>
    /// Create and send a message in an existing conversation:
    /// POST /beta/copilot/conversations/{conversationId}/chat.
    /// </summary>
    public Task<CopilotChatResult<CopilotChatTurn>> ChatAsync(
        string conversationId,
        CopilotTurnRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Whitespace-only ids are refused too, which stops ChatUrl from producing a path with an
        // empty or blank segment.
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            // A caller bug, surfaced without a fake HTTP round-trip. No request
            // was sent for this, so it is a BadRequest rather than AppOnlyToken.
            return Task.FromResult(CopilotChatResult<CopilotChatTurn>.Refused(
                CopilotFailureReason.BadRequest,
                "No conversation id was supplied. Call CreateConversationAsync first and " +
                "use the id it returned."));
        }

        var body = BuildChatBody(request);
        // The prompt is captured so the parser can recognise and skip the service echoing the
        // request back as a message.
        return SendAsync(HttpMethod.Post, ChatUrl(conversationId), body,
            raw => ParseChatTurn(raw, request.Prompt), ct);
    }

    // -----------------------------------------------------------------------
    // Request body — exactly three optional settings. No systemMessage.
    // -----------------------------------------------------------------------

    /// <summary>
    /// Build the JSON request body for a turn.
    ///
    /// <para>Three Copilot-chat settings are exposed. The time zone falls back to
    /// the machine's own when omitted; file ids are left out of the JSON
    /// entirely when none are given; web grounding is always written.</para>
    /// </summary>
    public static string BuildChatBody(CopilotTurnRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();

            // ── Setting 1: Location bias (`locationHint`) ───────────────────
            // Timezone only; there is no country setting on this request.
            w.WriteStartObject("locationHint");
            // Null, empty or whitespace-only values all fall back. Any other string is written
            // unchanged and is not validated as an IANA id.
            w.WriteString("timeZone", string.IsNullOrWhiteSpace(request.TimeZone) ? DefaultTimeZone() : request.TimeZone);
            w.WriteEndObject();

            // ── The prompt itself ───────────────────────────────────────────
            w.WriteStartObject("message");
            w.WriteString("text", request.Prompt);
            w.WriteEndObject();

            // ── Setting 2: Resource ids for grounding (`contextualResources`) ──
            // When FileUris is null or empty, `files` is not written at all.
            //
            // `webContext` is always present with its boolean.
            w.WriteStartObject("contextualResources");

            var files = request.FileUris;
            // Both a null list and a zero-length list skip the files key entirely, rather than
            // writing an empty array.
            if (files is not null && files.Count > 0)
            {
                w.WriteStartArray("files");
                foreach (var uri in request.FileUris)
                {
                    w.WriteStartObject();
                    w.WriteString("uri", uri);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }

            // This is written whether or not files were given, so contextualResources is never an
            // empty object.
            w.WriteStartObject("webContext");
            w.WriteBoolean("isWebEnabled", request.WebGrounding);
            w.WriteEndObject();

            w.WriteEndObject();

            // ── responseOptions ─────────────────────────────────────────────
            w.WriteStartObject("responseOptions");
            // Cards are off and delta streaming is off, so the service answers with one complete
            // message. ParseChatTurn relies on this and reads the whole messages array in one
            // pass.
            w.WriteBoolean("isAdaptiveCardEnabled", false);
            w.WriteBoolean("isAnnotationsEnabled", true);   // keep citations
            w.WriteBoolean("isDeltaStreamingEnabled", false); // single terminal response
            w.WriteEndObject();

            w.WriteEndObject();
        }
        // The writer is disposed by the using block before the stream is read, which guarantees
        // all buffered JSON has been flushed into the stream.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// The machine's own timezone as an IANA id, so the call is date-aware.
    /// Falls back to <c>Etc/UTC</c> when no IANA id can be found.
    /// </summary>
    public static string DefaultTimeZone()
    {
        // On Windows the local id is a Windows id such as a standard-time name, so it is
        // converted. Elsewhere the local id is already IANA and is returned as is.
        if (!TimeZoneInfo.Local.HasIanaId)
        {
            if (!TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana))
            {
                // Etc/UTC is used when no mapping exists, so the body never carries an empty or
                // Windows-style timeZone value.
                return "Etc/UTC";
            }
            return iana;
        }
        return TimeZoneInfo.Local.Id;
    }

    // -----------------------------------------------------------------------
    // Transport
    // -----------------------------------------------------------------------

    private async Task<CopilotChatResult<T>> SendAsync<T>(
        HttpMethod method,
        string url,
        string jsonBody,
        Func<string, T> parse,
        CancellationToken ct)
    {
        // A fresh guid every call, including re-sends.
        var clientRequestId = Guid.NewGuid().ToString();
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var token = await _tokenProvider.GetTokenAsync(ct).ConfigureAwait(false);

            // The classification happens after the token is fetched but before any
            // HttpRequestMessage exists. The refusal result therefore carries no status, no
            // client-request-id and nothing from the token itself.
            if (CopilotTokenShape.Classify(token) == CopilotTokenKind.AppOnly)
            {
                // No request is sent. Plain message, no oid/appid/upn echoed back.
                stopwatch.Stop();
                return CopilotChatResult<T>.Refused(
                    CopilotFailureReason.AppOnlyToken,
                    "The supplied token is an application (app-only) token. The Microsoft 365 " +
                    "Copilot Chat API does not support application permissions — it requires a " +
                    "signed-in user with a Copilot license. No request was sent.");
            }

            using var request = new HttpRequestMessage(method, url);
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // TryAddWithoutValidation bypasses header parsing for this custom header. The same id
            // is returned in diagnostics and in transport failures, so one call can be matched
            // with the service side.
            request.Headers.TryAddWithoutValidation("client-request-id", clientRequestId);

            using var response = await _http
                .SendAsync(request, ct)
                .ConfigureAwait(false);

            // The stopwatch stops only after the body has been read, so the reported elapsed time
            // includes download time, not just time to headers.
            var rawBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            stopwatch.Stop();

            var diagnostics = CopilotResponseDiagnostics.From(response, clientRequestId, stopwatch.Elapsed);

            // A non-success status returns before any parsing, and the Graph error is parsed from
            // the same raw body that is also returned.
            if (!response.IsSuccessStatusCode)
            {
                return CopilotChatResult<T>.Failed(
                    response.StatusCode,
                    rawBody,
                    diagnostics,
                    CopilotGraphError.TryParse(rawBody));
            }

            T? value = default;
            string? parseError = null;
            // A parse failure still produces an Ok result, with the raw body and parseError set,
            // so callers must check parseError before trusting the value.
            try
            {
                value = parse(rawBody);
            }
            catch (Exception ex)
            {
                // Keep the raw body and let the caller see why parsing failed,
                // rather than throwing away a successful (200) response.
                parseError = ex.GetType().Name + ": " + ex.Message;
            }

            return CopilotChatResult<T>.Ok(response.StatusCode, rawBody, diagnostics, value, parseError);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient timeout elapsed. No HTTP status ever existed — this is
            // CLIENT-side, so say so explicitly rather than letting it masquerade
            // as a gateway timeout.
            stopwatch.Stop();
            return CopilotChatResult<T>.Transport(
                $"Client-side timeout after {stopwatch.Elapsed.TotalSeconds:F0}s " +
                $"({ex.GetType().Name}). No HTTP status was received — this is NOT a " +
                "gateway timeout.",
                clientRequestId,
                stopwatch.Elapsed,
                CopilotFailureReason.ClientTimeout);
        }
        catch (HttpRequestException ex)
        {
            stopwatch.Stop();
            return CopilotChatResult<T>.Transport(
                ex.GetType().Name + ": " + ex.Message,
                clientRequestId,
                stopwatch.Elapsed,
                CopilotFailureReason.Transport);
        }
    }

    // -----------------------------------------------------------------------
    // Response parsing
    // -----------------------------------------------------------------------

    private static CopilotConversationRef ParseConversationRef(string raw)
    {
        // Every field is optional. An empty object yields a reference whose values are all null,
        // and that includes Id.
        using var doc = JsonDocument.Parse(raw);
        var r = doc.RootElement;
        return new CopilotConversationRef(
            Id:              r.TryGetProperty("id", out var id) ? id.GetString() : null,
            DisplayName:     r.TryGetProperty("displayName", out var dn) ? dn.GetString() : null,
            State:           r.TryGetProperty("state", out var st) ? st.GetString() : null,
            TurnCount:       r.TryGetProperty("turnCount", out var tc) && tc.TryGetInt32(out var n) ? n : null,
            CreatedDateTime: r.TryGetProperty("createdDateTime", out var cr) ? cr.GetString() : null);
    }

    /// <summary>
    /// Pull the printable answer out of a chat response.
    ///
    /// <para>The answer is read from <c>messages[]</c>. The assistant's message is
    /// an entry whose <c>@odata.type</c> contains <c>ResponseMessage</c> or that
    /// carries <c>attributions</c>; an entry whose text equals the sent prompt is
    /// counted as an echo and skipped. The last assistant entry wins.</para>
    /// </summary>
    internal static CopilotChatTurn ParseChatTurn(string raw, string sentPrompt)
    {
        using var doc = JsonDocument.Parse(raw);
        var r = doc.RootElement;

        var conversationId = r.TryGetProperty("id", out var id) ? id.GetString() : null;
        var state          = r.TryGetProperty("state", out var st) ? st.GetString() : null;
        // turnCount must be a JSON number that fits in Int32. A missing property, a string value
        // or an out-of-range number all give null rather than throwing.
        var turnCount      = r.TryGetProperty("turnCount", out var tc) && tc.TryGetInt32(out var n) ? n : (int?)null;

        string? answer = null;
        var attributions = new List<CopilotAttribution>();
        var adaptiveCardCount = 0;
        var echoed = 0;
        string? sensitivityLabel = null;

        // If messages is missing or is not an array, the turn is returned with a null answer and
        // zero counts, not an error.
        if (r.TryGetProperty("messages", out var messages) &&
            messages.ValueKind == JsonValueKind.Array)
        {
            foreach (var msg in messages.EnumerateArray())
            {
                var odataType = msg.TryGetProperty("@odata.type", out var od)
                    ? od.GetString() : null;
                var isAssistant = odataType is not null &&
                                  odataType.Contains("ResponseMessage",
                                                     StringComparison.OrdinalIgnoreCase);

                // Either the type or an attributions property marks the
                // assistant message.
                if (!isAssistant && !msg.TryGetProperty("attributions", out _)) continue;

                var text = msg.TryGetProperty("text", out var txt) ? txt.GetString() : null;

                // Even an entry carrying an attributions array could echo the
                // request.
                if (string.Equals(text?.Trim(), sentPrompt.Trim(), StringComparison.Ordinal))
                {
                    echoed++;
                    continue;
                }

                // Adaptive card count, sensitivity label and attributions are all overwritten
                // below, so every reported field comes from the same entry as the answer.
                answer = text; // last assistant entry wins
                adaptiveCardCount = msg.TryGetProperty("adaptiveCards", out var ac)
                                    && ac.ValueKind == JsonValueKind.Array
                                        ? ac.GetArrayLength() : 0;
                // If the label object lacks displayName, its raw JSON text is kept instead of
                // being dropped.
                sensitivityLabel = msg.TryGetProperty("sensitivityLabel", out var sl)
                                   && sl.ValueKind == JsonValueKind.Object
                                        ? (sl.TryGetProperty("displayName", out var dln)
                                               ? dln.GetString()
                                               : sl.ToString())
                                        : null;
                // Attributions belong to the winning entry only. Clearing here stops sources from
                // an earlier assistant entry being reported alongside a later answer.
                attributions.Clear();
                if (msg.TryGetProperty("attributions", out var attrs) &&
                    attrs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in attrs.EnumerateArray())
                    {
                        attributions.Add(new CopilotAttribution(
                            Str(a, "attributionSource"),
                            Str(a, "attributionType"),
                            Str(a, "providerDisplayName"),
                            Str(a, "seeMoreWebUrl"),
                            Str(a, "imageWebUrl"),
                            Str(a, "imageFavIcon")));
                    }
                }
            }
        }

        return new CopilotChatTurn(
            conversationId, state, turnCount, answer, attributions,
            adaptiveCardCount, sensitivityLabel, echoed);
    }

    /// <summary>
    /// Only JSON strings are returned. Numbers, objects, null and missing properties all give null.
    /// </summary>
    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
