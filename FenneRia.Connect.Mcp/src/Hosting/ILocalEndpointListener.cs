namespace FenneRia.Connect.Mcp.Hosting;

/// <summary>
/// Abstraction over a platform-native local IPC listener (a Unix domain
/// socket or a named pipe).
///
/// Lets the code that accepts MCP client connections stay
/// platform-agnostic so it can share a single accept loop across platforms.
/// </summary>
public interface ILocalEndpointListener : IAsyncDisposable
{
    /// <summary>
    /// A human-readable description of the endpoint location, suitable for
    /// surfacing to the user (e.g., a socket file path or named pipe path).
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Creates the underlying OS resource. Split from construction so
    /// the caller can probe whether binding is viable before committing.
    /// </summary>
    void Bind();

    /// <summary>
    /// Waits for an inbound connection and returns a stream delimited MCP
    /// messages can be written to and read from. The returned stream is
    /// owned by the caller and should be disposed when the client disconnects.
    /// </summary>
    /// <param name="cancellationToken">
    /// Cancels the pending accept.
    /// </param>
    Task<Stream> AcceptAsync(CancellationToken cancellationToken);
}
