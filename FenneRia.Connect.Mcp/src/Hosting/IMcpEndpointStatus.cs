namespace FenneRia.Connect.Mcp.Hosting;

/// <summary>
/// Runtime status of the local MCP endpoint: where it is bound and how many
/// clients are currently attached.
/// </summary>
public interface IMcpEndpointStatus
{
    /// <summary>
    /// Human-readable description of the local IPC endpoint location, e.g.
    /// a socket file path or a named pipe path.
    /// </summary>
    string EndpointDescription { get; }

    /// <summary>
    /// The number of MCP client connections currently attached.
    /// </summary>
    int ActiveConnections { get; }
}
