using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using FenneRia.Connect.Common;
using FenneRia.Connect.Mcp.Mapping;
using FenneRia.Connect.Mcp.Tools;

namespace FenneRia.Connect.Mcp.Hosting;

/// <summary>
/// The local MCP endpoint: binds the platform listener, checks each client's prologue line, then
/// serves MCP over that connection with the Connect tool surface. One <see cref="CallGovernor"/>
/// holds for every connection.
/// </summary>
public sealed class McpEndpointListener : IHostedService, IMcpEndpointStatus
{
    /// <summary>The prologue is one short line; anything longer is not a Connect client.</summary>
    private const int MaxPrologueBytes = 256;

    private static readonly TimeSpan PrologueTimeout = TimeSpan.FromSeconds(10);

    private readonly McpEndpointOptions _options;
    private readonly ISearchCapability _search;
    private readonly ICatalogCapability _catalog;
    private readonly IItemCapability _items;
    private readonly IIndexCapability _index;
    private readonly IJobCapability _jobs;
    private readonly IMutationCapability _mutations;
    private readonly IWorkspaceCapability _workspace;
    private readonly ISyncCapability _syncs;
    private readonly IConnectWriteGate _writeGate;
    private readonly IConnectEntitlementGate _entitlement;
    private readonly IConnectAuditSink _audit;
    private readonly ConnectShutdownSignal _shutdown;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<McpEndpointListener> _logger;
    private readonly CallGovernor _governor = new();
    private readonly CancellationTokenSource _stopping = new();

    private ILocalEndpointListener? _listener;
    private Task? _acceptLoop;
    private int _activeConnections;

    public McpEndpointListener(
        McpEndpointOptions options,
        ISearchCapability search,
        ICatalogCapability catalog,
        IItemCapability items,
        IIndexCapability index,
        IJobCapability jobs,
        IMutationCapability mutations,
        IWorkspaceCapability workspace,
        ISyncCapability syncs,
        IConnectWriteGate writeGate,
        IConnectEntitlementGate entitlement,
        IConnectAuditSink audit,
        ConnectShutdownSignal shutdown,
        ILoggerFactory loggerFactory)
    {
        _options = options;
        _search = search;
        _catalog = catalog;
        _items = items;
        _index = index;
        _jobs = jobs;
        _mutations = mutations;
        _workspace = workspace;
        _syncs = syncs;
        _writeGate = writeGate;
        _entitlement = entitlement;
        _audit = audit;
        _shutdown = shutdown;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<McpEndpointListener>();
    }

    /// <summary>Null while the endpoint is not listening.</summary>
    public string EndpointDescription => _listener?.Description!;

    /// <summary>Clients whose prologue was accepted and whose session is still open.</summary>
    public int ActiveConnections => Volatile.Read(ref _activeConnections);

    /// <summary>
    /// Binds and starts accepting when <see cref="McpEndpointOptions.Enabled"/> is set; returns at
    /// once. A failed bind leaves the endpoint not listening rather than stopping the host.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("MCP endpoint is disabled");
            return Task.CompletedTask;
        }

        var listener = LocalEndpointListenerFactory.Create(_options);
        try
        {
            listener.Bind();
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "MCP endpoint could not bind {Endpoint}", listener.Description);
            listener.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return Task.CompletedTask;
        }

        _listener = listener;
        _acceptLoop = AcceptLoopAsync(listener, _stopping.Token);
        _logger.LogInformation("MCP endpoint listening on {Endpoint}", listener.Description);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signals Connect shutdown, so capabilities refuse new work, then closes the endpoint and waits
    /// for the open sessions to end, or for <paramref name="cancellationToken"/>.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _shutdown.Signal();
        _stopping.Cancel();

        if (_listener is not { } listener)
        {
            return;
        }

        await listener.DisposeAsync().ConfigureAwait(false);
        _listener = null;
        await Task.WhenAny(_acceptLoop!, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
    }

    private async Task AcceptLoopAsync(ILocalEndpointListener listener, CancellationToken stopping)
    {
        // A slot is taken before each accept and given back when that session ends, so at most
        // MaxConcurrentConnections clients are served; the next one waits in the listen queue.
        using var slots = new SemaphoreSlim(Math.Max(1, _options.MaxConcurrentConnections));
        var sessions = new List<Task>();
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                await slots.WaitAsync(stopping).ConfigureAwait(false);
                Stream stream;
                try
                {
                    stream = await listener.AcceptAsync(stopping).ConfigureAwait(false);
                }
                catch
                {
                    slots.Release();
                    throw;
                }

                sessions.RemoveAll(session => session.IsCompleted);
                sessions.Add(ServeAsync(stream, slots, stopping));
            }
            catch (Exception ex) when (stopping.IsCancellationRequested
                && ex is OperationCanceledException or ObjectDisposedException or System.Net.Sockets.SocketException)
            {
                // The endpoint is closing.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MCP endpoint failed to accept a connection");
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None).ConfigureAwait(false);
            }
        }

        await Task.WhenAll(sessions).ConfigureAwait(false);
    }

    private async Task ServeAsync(Stream stream, SemaphoreSlim slots, CancellationToken stopping)
    {
        var counted = false;
        try
        {
            await using (stream.ConfigureAwait(false))
            {
                var line = await ReadPrologueAsync(stream, stopping).ConfigureAwait(false);
                if (line is null || !ConnectionPrologue.TryParse(line, out var clientVersion, out var processId))
                {
                    // No acknowledgement is sent either way; a refused client just sees the
                    // connection close.
                    _logger.LogWarning("MCP connection refused: it did not open with the Connect prologue");
                    return;
                }

                Interlocked.Increment(ref _activeConnections);
                counted = true;
                _logger.LogInformation("MCP client connected: bridge {ClientVersion}, process {ProcessId}",
                    clientVersion, processId);

                // The tool surface is built per connection, so gates read now apply to this session.
                McpServer? server = null;
                var serverOptions = McpProtocol.CreateServerOptions(_options.ServerVersion);
                serverOptions.ToolCollection = McpToolCatalog.Build(
                    _search, _catalog, _items, _index, _jobs, _mutations, _workspace, _syncs,
                    _writeGate, _entitlement, _logger,
                    () => new CapabilityContext(Guid.NewGuid().ToString("N"), server?.ClientInfo?.Name,
                        server?.ClientInfo?.Version),
                    _governor, _audit);

                var transport = new StreamServerTransport(stream, stream, McpProtocol.ServerName, _loggerFactory);
                await using (transport.ConfigureAwait(false))
                {
                    server = McpServer.Create(transport, serverOptions, _loggerFactory);
                    await using (server.ConfigureAwait(false))
                    {
                        await server.RunAsync(stopping).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // The endpoint is closing.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MCP connection ended with an error");
        }
        finally
        {
            if (counted)
            {
                Interlocked.Decrement(ref _activeConnections);
            }

            slots.Release();
        }
    }

    /// <summary>
    /// Reads the prologue one byte at a time, so not a byte of the MCP stream after it is consumed.
    /// Null when the client closes, stays silent past the timeout, or sends too long a line.
    /// </summary>
    private static async Task<string?> ReadPrologueAsync(Stream stream, CancellationToken stopping)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        timeout.CancelAfter(PrologueTimeout);
        var line = new List<byte>();
        var one = new byte[1];
        try
        {
            while (line.Count < MaxPrologueBytes)
            {
                if (await stream.ReadAsync(one, timeout.Token).ConfigureAwait(false) == 0)
                {
                    return null;
                }

                if (one[0] == (byte)'\n')
                {
                    return Encoding.UTF8.GetString(line.ToArray());
                }

                line.Add(one[0]);
            }
        }
        catch (OperationCanceledException) when (!stopping.IsCancellationRequested)
        {
            // The prologue timed out.
        }

        return null;
    }
}
