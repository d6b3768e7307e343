namespace FenneRia.Connect.Mcp.Hosting;

/// <summary>
/// Single-line client identification sent before the MCP JSON-RPC stream.
/// </summary>
/// <remarks>
/// After this line every byte belongs to the MCP session.
/// </remarks>
public static class ConnectionPrologue
{
    /// <summary>Line prefix identifying the Connect MCP IPC protocol.</summary>
    public const string Magic = "GALNERIO-MCP";

    /// <summary>Current prologue protocol version.</summary>
    public const int Version = 1;

    /// <summary>
    /// Neither argument may contain a space, because TryParse requires exactly three
    /// space-separated fields.
    /// </summary>
    public static string Format(string clientVersion, int processId) =>
        $"{Magic}/{Version} {clientVersion} {processId}";

    /// <summary>Parses a prologue line; false when the line is not ours.</summary>
    public static bool TryParse(string line, out string clientVersion, out int processId)
    {
        clientVersion = string.Empty;
        processId = 0;

        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // Leading, trailing and repeated spaces are tolerated, but any extra field makes the line
        // invalid.
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
        {
            return false;
        }

        var protocol = parts[0].Split('/', 2);
        // The version must equal Version exactly, so a client on another prologue version is
        // rejected, not downgraded.
        if (protocol.Length != 2
            || !string.Equals(protocol[0], Magic, StringComparison.Ordinal)
            || !int.TryParse(protocol[1], out var version)
            || version != Version)
        {
            return false;
        }

        clientVersion = parts[1];
        // The client version is already set when a bad process id makes this return false.
        return int.TryParse(parts[2], out processId);
    }
}
