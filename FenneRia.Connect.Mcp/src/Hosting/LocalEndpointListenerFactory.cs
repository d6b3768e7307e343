/*
 * Picks the local endpoint transport from the operating system: a named pipe on Windows, a Unix
 * domain socket elsewhere, both capped by MaxConcurrentConnections.
 */
namespace FenneRia.Connect.Mcp.Hosting;

/// <summary>OS selection for the per-install local endpoint implementation.</summary>
public static class LocalEndpointListenerFactory
{
    public static ILocalEndpointListener Create(McpEndpointOptions options)
    {
        // Only the chosen platform's setting is checked, and a null, empty or whitespace value
        // throws.
        if (OperatingSystem.IsWindows())
        {
            if (string.IsNullOrWhiteSpace(options.PipeName))
            {
                throw new InvalidOperationException("PipeName is required on Windows.");
            }

            return new NamedPipeEndpointListener(options.PipeName, options.MaxConcurrentConnections);
        }

        if (string.IsNullOrWhiteSpace(options.SocketPath))
        {
            throw new InvalidOperationException("SocketPath is required on this platform.");
        }

        return new UnixSocketEndpointListener(options.SocketPath, options.MaxConcurrentConnections);
    }
}
