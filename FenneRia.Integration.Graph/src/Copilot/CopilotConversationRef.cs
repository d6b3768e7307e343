namespace FenneRia.Integration.Graph.Copilot;

// A created conversation.
public sealed record CopilotConversationRef(
    string? Id,
    string? DisplayName,
    string? State,
    int? TurnCount,
    string? CreatedDateTime);
