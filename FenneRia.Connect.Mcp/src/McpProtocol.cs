using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace FenneRia.Connect.Mcp;

/// <summary>
/// Protocol-level metadata for the FenneRia Connect MCP server.
/// </summary>
/// <remarks>
/// <para>Centralising these constants keeps <see cref="Hosting.McpEndpointListener"/> and tests aligned without
/// duplicating implementation strings across the codebase.</para>
/// <para><see cref="ServerName"/> is emitted as <c>serverInfo.name</c> during initialization;
/// catalog-facing display strings use <see cref="ServerTitle"/>.</para>
/// </remarks>
internal static class McpProtocol
{
    /// <summary>Protocol-visible server identifier used in <c>serverInfo.name</c>.</summary>
    internal const string ServerName = "fenneria-file-manager";

    /// <summary>Human-readable server title used by catalog surfaces.</summary>
    internal const string ServerTitle = "FenneRia File Manager";

    /// <summary>
    /// Builds the connector-local server options used by <see cref="Hosting.McpEndpointListener"/>.
    /// </summary>
    /// <remarks>
    /// Tool list-changed notifications are disabled.
    /// </remarks>
    internal static McpServerOptions CreateServerOptions(string serverVersion)
    {
        // A new options instance is built on every call, so callers never share or mutate one
        // another's settings. ListChanged is false, which tells clients not to expect tool
        // list-changed notifications, so the registered tool set must stay fixed while the server
        // runs. serverVersion is passed through unchanged into serverInfo.version, with no
        // validation of null or empty values.
        return new McpServerOptions
        {
            ServerInfo = new Implementation
            {
                Name = ServerName,
                Title = ServerTitle,
                Version = serverVersion
            },
            Capabilities = new ServerCapabilities
            {
                Tools = new ToolsCapability
                {
                    ListChanged = false
                }
            }
        };
    }
}
