/*
 * Abstracts starting a Copilot conversation and sending turns into it by id; every outcome comes
 * back wrapped in CopilotChatResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FenneRia.Integration.Graph.Copilot;

public interface ICopilotChatClient
{
    Task<CopilotChatResult<CopilotConversationRef>> CreateConversationAsync(
        CancellationToken ct = default);

    Task<CopilotChatResult<CopilotChatTurn>> ChatAsync(
        string conversationId,
        CopilotTurnRequest request,
        CancellationToken ct = default);
}
