namespace FenneRia.Connect.Mcp.Hosting;

/// <summary>
/// Settings of the local MCP endpoint. The host fills them in when it registers the endpoint and may
/// still change <see cref="Enabled"/> until the listener starts.
/// </summary>
public sealed class McpEndpointOptions
{
    /// <summary>When false the listener starts without binding, and the endpoint reports not listening.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Unix socket file the endpoint binds on every platform but Windows.</summary>
    public string? SocketPath { get; set; }

    /// <summary>Named pipe the endpoint binds on Windows.</summary>
    public string? PipeName { get; set; }

    /// <summary>Reported to clients as <c>serverInfo.version</c>.</summary>
    public string ServerVersion { get; set; } = "0.0.0";

    /// <summary>Clients served at once; a further client waits until one of them leaves.</summary>
    public int MaxConcurrentConnections { get; set; } = 4;
}
