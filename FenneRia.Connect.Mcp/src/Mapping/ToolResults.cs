using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ModelContextProtocol.Protocol;
using FenneRia.Connect.Common;

namespace FenneRia.Connect.Mcp.Mapping;

/// <summary>
/// Shapes capability outcomes as MCP tool results: a summary line for the model
/// transcript and the full typed payload as <see cref="CallToolResult.StructuredContent"/> for
/// clients that consume it.
/// </summary>
internal static class ToolResults
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// Web defaults give camelCase property names in the structured payload, which clients key on;
    /// enum values are written as the camelCase words the tool descriptions name (a job's state is
    /// "completed", a resolution "keepLocal").
    /// </summary>
    internal static CallToolResult Ok<T>(T value, string summary) => new()
    {
        Content = [new TextContentBlock { Text = summary }],
        StructuredContent = JsonSerializer.SerializeToElement(value, Json),
        IsError = false
    };

    internal static CallToolResult Error(CapabilityError error)
    {
        // The remediation hint is appended only when it has text, so the summary never ends with a
        // stray space.
        var summary = string.IsNullOrWhiteSpace(error.RemediationHint)
            ? error.Message
            : $"{error.Message} {error.RemediationHint}";

        // Only code, retryable and correlation id are structured; the message is kept as text for
        // the model.
        var structured = new JsonObject
        {
            ["code"] = error.Code.ToString(),
            ["retryable"] = error.Retryable
        };
        if (!string.IsNullOrWhiteSpace(error.CorrelationId))
        {
            structured["correlationId"] = error.CorrelationId;
        }

        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = summary }],
            StructuredContent = JsonSerializer.SerializeToElement(structured, Json),
            IsError = true
        };
    }

    internal static CallToolResult Unexpected(string correlationId) =>
        Error(new CapabilityError(
            CapabilityErrorCode.Internal,
            "FenneRia could not complete the request.", retryable: false,
            correlationId: correlationId));
}
