namespace FenneRia.Integration.Graph.Copilot;

// The assistant's reply to one turn: its text, sources, adaptive card
// count, sensitivity label and the number of echoed request messages.
public sealed record CopilotChatTurn(
    string? ConversationId,
    string? State,
    int? TurnCount,
    string? Answer,
    IReadOnlyList<CopilotAttribution> Attributions,
    int AdaptiveCardCount,
    string? SensitivityLabel,
    int EchoedRequestMessages);
