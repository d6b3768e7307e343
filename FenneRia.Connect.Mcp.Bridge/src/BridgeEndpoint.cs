using System;
using System.IO;

namespace FenneRia.Connect.Mcp.Bridge;

/// <summary>
/// Path arithmetic shared between the launcher and the host's IPC code.
/// Change one, change both.
/// </summary>
internal static class BridgeEndpoint
{
    /// <summary>Fixed product tag used in the data root, the pipe name and the prologue.</summary>
    internal const string ProductName = "GALNERIO";

    /// <summary>
    /// Subdirectory of the data root that holds the socket file; the host must create the socket
    /// under the same name.
    /// </summary>
    internal const string DirectoryName = "ipc";

    internal const string SocketFileName = "mcp.sock";

    /// <summary>
    /// Per-user private data root. <paramref name="overrideRoot"/> replaces the root, never a component under it.
    /// </summary>
    internal static string DataRoot(string overrideRoot = null)
    {
        // A null, empty or whitespace override counts as absent and falls back to the per-user
        // local application data folder.
        return string.IsNullOrWhiteSpace(overrideRoot) ?
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ProductName
            )
        :   overrideRoot;
    }

    internal static string SocketPath(string overrideRoot = null)
    {
        return Path.Combine(DataRoot(overrideRoot), DirectoryName, SocketFileName);
    }

    internal static string PipeName()
    {
        // Windows only; a pipe name is machine-wide, so it does not move with a data root
        // override.
        return ProductName + ".connect.mcp";
    }
}
