using System.IO.Pipes;

namespace FenneRia.Connect.Mcp.Hosting;

/// <summary>
/// <see cref="ILocalEndpointListener"/> over a named pipe, used on Windows. Each accept opens a new
/// pipe instance, up to the connection limit.
/// </summary>
public sealed class NamedPipeEndpointListener : ILocalEndpointListener
{
    private readonly string _pipeName;
    private readonly int _maxConnections;

    public NamedPipeEndpointListener(string pipeName, int maxConnections)
    {
        _pipeName = pipeName;
        _maxConnections = maxConnections;
    }

    /// <inheritdoc />
    public string Description => $@"\\.\pipe\{_pipeName}";

    /// <inheritdoc />
    public void Bind()
    {
        // Pipe instances are created per accept; there is nothing to hold before the first client.
    }

    /// <inheritdoc />
    public async Task<Stream> AcceptAsync(CancellationToken cancellationToken)
    {
        // CurrentUserOnly matches the bridge, which opens the pipe with the same option, so a peer
        // running as another user is refused.
        var pipe = new NamedPipeServerStream(
            _pipeName,
            PipeDirection.InOut,
            Math.Max(1, _maxConnections),
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            return pipe;
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
