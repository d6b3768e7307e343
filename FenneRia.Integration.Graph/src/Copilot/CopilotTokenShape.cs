using System;
using System.Buffers.Text;
using System.Text;
using System.Text.Json;

namespace FenneRia.Integration.Graph.Copilot;

/// Grant-type read off a token's own claims.
///
///       {"roles":["Sites.ReadWrite.All"]}                     -> AppOnly
///       {"scp":"Sites.ReadWrite.All Chat.Message.Send ..."}   -> Delegated (idtyp=user)
///
/// Pure function of the access token. No Graph call, no signature check.
public static class CopilotTokenShape
{
    /// <summary>
    /// Order matters: idtyp wins, then scp, then a non-empty roles array; anything else stays
    /// Indeterminate rather than guessing.
    /// </summary>
    public static CopilotTokenKind Classify(string token)
    {
        // The payload document is disposed when Classify returns, so no JsonElement from it may
        // escape.
        using var payload = TryReadPayload(token);
        if (payload is null) return CopilotTokenKind.Indeterminate;

        var root = payload.RootElement;

        // idtyp is the one claim that cannot be ambiguous: "app" only ever means
        // app-only, and an app-only token CANNOT carry scp.
        if (root.TryGetProperty("idtyp", out var idtyp) && idtyp.ValueKind == JsonValueKind.String)
        {
            var v = idtyp.GetString();
            if (string.Equals(v, "app", StringComparison.OrdinalIgnoreCase)) return CopilotTokenKind.AppOnly;
            if (string.Equals(v, "user", StringComparison.OrdinalIgnoreCase)) return CopilotTokenKind.Delegated;
        }

        // scp without idtyp is a delegated token.
        if (root.TryGetProperty("scp", out var scp)
            && scp.ValueKind is JsonValueKind.String or JsonValueKind.Array)
            return CopilotTokenKind.Delegated;

        // An empty roles array proves nothing, so it falls through to Indeterminate.
        if (root.TryGetProperty("roles", out var roles)
            && roles.ValueKind == JsonValueKind.Array && roles.GetArrayLength() > 0)
            return CopilotTokenKind.AppOnly;

        return CopilotTokenKind.Indeterminate;
    }

    /// Payload segment as JSON. Null on anything that is not a readable JWT with an
    /// object payload. Caller disposes. No trimming, no logging, no header bytes.
    public static JsonDocument? TryReadPayload(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        // Only the second segment is read; a token with two or more dots passes, and the header
        // and signature are ignored.
        var parts = token.Split('.');
        if (parts.Length < 2) return null;

        JsonDocument document;
        try
        {
            // Converts base64url to standard base64 so Convert.FromBase64String accepts it.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 22-character segment gets two '=', a 24-character one
            // gets none.
            payload += new string('=', (4 - payload.Length % 4) % 4);
            // Parse straight off the base64-decoded bytes — not through GetString().
            document = JsonDocument.Parse(Convert.FromBase64String(payload));
        }
        catch (FormatException) { return null; }
        catch (JsonException)   { return null; }

        // A payload that parses as an array, string or number is rejected, since claim lookups
        // need an object.
        if (document.RootElement.ValueKind == JsonValueKind.Object) return document;

        // Dispose here because the caller only owns a document that is returned.
        document.Dispose();
        return null;
    }
}
