/*
 * Records, as string constants, a hand-written digest of the Graph beta Copilot schema: the
 * conversation singleton, the bound chat and delete actions, the response message with its
 * attributions, and the state enum. Nothing here parses or checks these strings; they are
 * reference data only.
 */
namespace FenneRia.Integration.Graph.Copilot;

/// <summary>
/// Constant-only static class, so the C# compiler copies its values into any code that reads them.
/// </summary>
public static class CopilotChatContract
{
    /// <summary>
    /// Names the metadata document and when it was read, so a reader can judge how current Summary
    /// is.
    /// </summary>
    public const string MetadataSource = "https://graph.microsoft.com/beta/$metadata (read 2026-08-19)";

    /// <summary>
    /// Raw string literal: the closing quotes' indentation is stripped from every line, so the
    /// layout stays as shown. It marks locationHint as required in practice, webContext as set per
    /// message, and chatOverStream as taking chat's parameters but returning a stream.
    /// </summary>
    public const string Summary = """
        Singleton   copilot : microsoft.graph.copilotRoot
          nav       conversations : Collection(copilotConversation)   (ContainsTarget)
        EntityType  copilotConversation : entity
                      createdDateTime, displayName, state (copilotConversationState), turnCount
          nav         messages : Collection(copilotConversationMessage)
        Action      chat (bound to copilotConversation) -> copilotConversation
                      locationHint        : copilotConversationLocation { timeZone, ... }   <-- REQUIRED in practice
                      message             : copilotConversationRequestMessageParameter { text }
                      additionalContext   : Collection(copilotContextMessage { description, text })
                      contextualResources : copilotContextualResources {
                                              files: Collection(copilotFile { uri }),
                                              webContext: copilotWebContext { isWebEnabled }   <-- per message
                                            }
                      responseOptions     : copilotChatResponseOptions {
                                              isAdaptiveCardEnabled, isAnnotationsEnabled, isDeltaStreamingEnabled }
        Action      chatOverStream (bound) -> Edm.Stream   (same parameters)
        Action      deleteByThreadId (bound to the collection) { threadId }
        EntityType  copilotConversationResponseMessage : copilotConversationMessage
                      text, createdDateTime, adaptiveCards, sensitivityLabel,
                      attributions : Collection(copilotConversationAttribution {
                        attributionSource : grounding | model | unknownFutureValue,
                        attributionType   : citation | annotation | unknownFutureValue,
                        providerDisplayName, seeMoreWebUrl, imageWebUrl, imageFavIcon, imageHeight, imageWidth })
        EnumType    copilotConversationState : active | disengagedForRai | unknownFutureValue
        """;
}
