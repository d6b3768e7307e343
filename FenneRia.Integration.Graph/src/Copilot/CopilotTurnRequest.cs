namespace FenneRia.Integration.Graph.Copilot;

// The three Copilot-chat settings exposed for a turn. Nothing here has a
// hidden default beyond TimeZone, which the client fills with the
// machine's own timezone only when the caller leaves it null or blank.
public sealed record CopilotTurnRequest
{
    // The user's prompt. Sent verbatim as message.text.
    public required string Prompt { get; init; }

    // Setting 3 — Web. Whether the service may search the public web
    // (contextualResources.webContext.isWebEnabled). Always sent.
    public required bool WebGrounding { get; init; }

    // Setting 2 — Resources. File ids the response should be grounded
    // in (contextualResources.files[].uri). Each entry is sent as given.
    // Null or empty omits files.
    public IReadOnlyList<string>? FileUris { get; init; }

    // Setting 1 — Timezone. locationHint.timeZone, used to resolve date
    // references. Null or blank falls back to the machine's own IANA
    // timezone via CopilotChatClient.DefaultTimeZone. There is no Country
    // companion: only a timezone is sent.
    public string? TimeZone { get; init; }
}
