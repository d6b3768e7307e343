using System.Net.Sockets;
using System.Runtime.Versioning;

namespace FenneRia.Connect.Mcp.Hosting;

/// <summary>
/// <see cref="ILocalEndpointListener"/> over a Unix domain socket file, used on every platform but
/// Windows.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class UnixSocketEndpointListener : ILocalEndpointListener
{
    private readonly string _path;
    private readonly int _maxConnections;
    private Socket? _socket;

    public UnixSocketEndpointListener(string path, int maxConnections)
    {
        _path = path;
        _maxConnections = maxConnections;
    }

    /// <inheritdoc />
    public string Description => _path;

    /// <inheritdoc />
    public void Bind()
    {
        // The folder is private to this user, so no other account can reach the socket inside it.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // A socket file left by a process that died cannot be bound over, so it is removed first.
        File.Delete(_path);

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.Bind(new UnixDomainSocketEndPoint(_path));
            socket.Listen(Math.Max(1, _maxConnections));
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        _socket = socket;
    }

    /// <inheritdoc />
    public async Task<Stream> AcceptAsync(CancellationToken cancellationToken)
    {
        var socket = _socket ?? throw new InvalidOperationException("Bind must be called before AcceptAsync.");
        var client = await socket.AcceptAsync(cancellationToken).ConfigureAwait(false);
        return new NetworkStream(client, ownsSocket: true);
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // The file goes with the socket, so a client that looks for it later finds no endpoint
        // rather than a refused connection.
        if (_socket is not null)
        {
            _socket.Dispose();
            _socket = null;
            File.Delete(_path);
        }

        return ValueTask.CompletedTask;
    }
}
