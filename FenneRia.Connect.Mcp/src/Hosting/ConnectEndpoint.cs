namespace FenneRia.Connect.Mcp.Hosting;

/// <summary>
/// Stable naming shared by the MCP host and its local clients.
/// </summary>
/// <remarks>
/// Clients build the same names from these values; change them together.
/// </remarks>
public static class ConnectEndpoint
{
    /// <summary>The app-side IPC parent under the per-install data root.</summary>
    public const string DirectoryName = "ipc";

    /// <summary>Unix socket file inside <see cref="DirectoryName"/>.</summary>
    public const string McpSocketFileName = "mcp.sock";

    /// <summary>Named pipe name suffix: <c>{ProductName}.connect.{suffix}</c>.</summary>
    public const string McpPipeSuffix = "mcp";

    /// <summary>Absolute MCP socket path for a per-install data root.</summary>
    public static string SocketPath(string dataRoot) =>
        Path.Combine(dataRoot, DirectoryName, McpSocketFileName);

    /// <summary>Named pipe name given the branded product name.</summary>
    public static string PipeName(string productName) => $"{productName}.connect.{McpPipeSuffix}";
}
