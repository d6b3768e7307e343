using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FenneRia.Connect.Mcp.Bridge;

/// <summary>
/// `galnerio-mcp.exe --mcp-stdio`. Nothing else: no tools, no dataset code, no session logic.
///
/// A connection opens with a prologue line; a failure to send it turns into exit 4.
/// </summary>
public static class StdioBridge
{
    private const int BufferSize = 64 * 1024;

    private const int ExitSuccess = 0;

    /// <summary>Connect failed before MCP initialize; stderr is evidence only, never a replacement transport.</summary>
    private const int ExitNotRunning = 3;

    /// <summary>The endpoint answered but refused this bridge build.</summary>
    private const int ExitIncompatible = 4;

    public const string FlagName = "--mcp-stdio";

    /// <summary>Passed on a relaunch so one missing endpoint cannot relaunch the host forever.</summary>
    public const string NoLaunchFlagName = "--no-launch";

    private static readonly TimeSpan DefaultLaunchTimeout = TimeSpan.FromSeconds(90);

    public static bool IsRequested(string[] args)
    {
        return Array.Exists(args, static arg => string.Equals(arg, FlagName, StringComparison.Ordinal));
    }

    /// <param name="launchHost">
    /// Starts the host that owns the endpoint. Null when this bridge must not launch anything.
    /// </param>
    public static async Task<int> RunAsync(string[] args, Action launchHost = null)
    {
        // Bounds each first connect attempt window; with no valid --timeout this is 5 seconds.
        var timeout = TimeSpan.FromSeconds(ParseTimeoutSeconds(args));
        var dataRootOverride = ParseOption(args, "--data-root");
        // A relaunched bridge passes --no-launch, so a host that never publishes its endpoint is
        // started at most once.
        var mayLaunch = launchHost != null && !HasFlag(args, NoLaunchFlagName);
        // Longer than the first-attempt timeout because the host needs time to start and publish
        // the endpoint.
        var launchTimeout = ParseSeconds(args, "--launch-timeout", DefaultLaunchTimeout);

        Stream endpoint = null;

        try
        {
            endpoint = await ConnectAsync(dataRootOverride, timeout).ConfigureAwait(false);
        }
        catch (Exception ex) when (mayLaunch)
        {
            Error($"FenneRia is not running ({ex.Message}); starting it.");

            try
            {
                launchHost
                    .Invoke(); // Returns before the host publishes the endpoint.

                // Polls until the endpoint appears or the launch timeout passes, since the launch
                // call returns before the host is listening.
                endpoint = await ConnectAsync(dataRootOverride, launchTimeout).ConfigureAwait(false);
                Error("FenneRia is ready.");
            }
            catch (Exception launchError)
            {
                Error($"Could not start FenneRia. {launchError.Message}");
                return ExitNotRunning;
            }
        }
        catch (Exception ex)
        {
            Error($"Could not reach FenneRia. {ex.Message}");

            Error(
                "Start FenneRia File Manager, then reconnect this MCP server."
            ); // stderr is not an MCP transport rendering surface.
            return ExitNotRunning;
        }

        // Defensive: both connect paths either return a stream or throw.
        if (endpoint == null)
        {
            Error("Could not reach FenneRia.");
            return ExitNotRunning;
        }

        await using (endpoint)
        {
            try
            {
                // The prologue must go out before any MCP byte, or the host would read client JSON
                // as the identifying line.
                await WritePrologueAsync(endpoint).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Error($"FenneRia refused the connection. {ex.Message}");
                return ExitIncompatible;
            }

            using var stdin = Console.OpenStandardInput();
            using var stdout = Console.OpenStandardOutput();
            using var shutdown = new CancellationTokenSource();

            // Both pumps share one token, so whichever stops first cancels the other's pending
            // read or write.
            var inbound = PumpAsync(stdin, endpoint, shutdown);
            var outbound = PumpAsync(endpoint, stdout, shutdown);

            // The MCP client closing stdin is this bridge's entire lifecycle; the endpoint closing is the host quitting.
            await Task.WhenAny(inbound, outbound).ConfigureAwait(false);
            // Redundant with the pump's own cancel, but keeps the rule independent of which task
            // finished.
            shutdown.Cancel();
        }

        return ExitSuccess;
    }

    private static async Task<Stream> ConnectAsync(string dataRootOverride, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;

        while (true)
        {
            // Reset on every pass, so only the most recent failure is reported at the deadline.
            Exception last = null;

            try
            {
                // Named pipe on Windows, Unix domain socket elsewhere; only the socket path
                // honours the data root override.
                return OperatingSystem.IsWindows() ?
                        await ConnectPipeAsync().ConfigureAwait(false)
                    :   await ConnectSocketAsync(dataRootOverride).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or IOException or TimeoutException)
            {
                last = ex;
            }

            // At least one attempt is always made, even when the timeout is zero.
            if (DateTime.UtcNow >= deadline)
            {
                throw last ?? new TimeoutException("The endpoint did not accept a connection.");
            }

            // Retry gap: a 5-second window allows roughly 20 attempts, fewer when a pipe attempt
            // waits its full 2 seconds.
            await Task.Delay(250).ConfigureAwait(false);
        }
    }

    private static async Task<Stream> ConnectPipeAsync()
    {
        // CurrentUserOnly is what refuses a peer running as another user.
        var pipe = new NamedPipeClientStream(
            ".",
            BridgeEndpoint.PipeName(),
            PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous
        );

        try
        {
            // A missing pipe raises TimeoutException after 2 seconds, which the retry loop
            // catches.
            await pipe.ConnectAsync(2000).ConfigureAwait(false);
            return pipe;
        }
        catch
        {
            // The stream is returned only on success, so a failed attempt must release the handle
            // here.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static async Task<Stream> ConnectSocketAsync(string dataRootOverride)
    {
        var path = BridgeEndpoint.SocketPath(dataRootOverride);

        // Checking first turns a missing socket file into an IOException the retry loop already
        // treats as retryable.
        if (!File.Exists(path))
        {
            throw new IOException($"No endpoint at {path}.");
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);

        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(path)).ConfigureAwait(false);
            // ownsSocket: disposing the stream disposes the socket.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The prologue is the product tag, this assembly's informational version, and the PID, newline-terminated.
    /// </summary>
    private static async Task WritePrologueAsync(Stream endpoint)
    {
        var version =
            Assembly
                .GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "0.0.0";

        // Example: "GALNERIO-MCP/1 1.2.0 4812" followed by a newline.
        var line = $"{BridgeEndpoint.ProductName}-MCP/1 {version} {Environment.ProcessId}\n";
        var bytes = Encoding.UTF8.GetBytes(line);

        await endpoint.WriteAsync(bytes).ConfigureAwait(false);
        // Flushed immediately so the host can validate the bridge before any client traffic
        // arrives.
        await endpoint.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Copies bytes verbatim and never looks inside them. Every return path cancels <paramref name="shutdown"/>.
    /// </summary>
    private static async Task PumpAsync(
        Stream source,
        Stream destination,
        CancellationTokenSource shutdown
    )
    {
        var buffer = new byte[BufferSize];

        try
        {
            while (true)
            {
                var read = await source
                    .ReadAsync(buffer.AsMemory(), shutdown.Token)
                    .ConfigureAwait(false);

                if (read == 0) // End of stream: the host left, or stdin closed.
                {
                    break;
                }

                await destination
                    .WriteAsync(buffer.AsMemory(0, read), shutdown.Token)
                    .ConfigureAwait(false);
                // Flush per chunk: MCP messages are small and a buffered reply would stall the
                // client.
                await destination.FlushAsync(shutdown.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled by whichever pump finished first; not an error.
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // A closed stream is the end of this pipeline, not a fault worth a stack trace on stderr.
        }
        finally
        {
            // Runs on end of stream, error or cancellation alike, so the surviving pump never
            // blocks forever.
            shutdown.Cancel();
        }
    }

    /// <summary>
    /// Accepts 1 to 120 seconds; anything else falls back to 5.
    /// </summary>
    private static int ParseTimeoutSeconds(string[] args)
    {
        // Example: "--timeout 0" or "--timeout 500" both give 5.
        return int.TryParse(ParseOption(args, "--timeout"), out var seconds)
            && seconds is > 0 and <= 120 ? seconds
            :   5;
    }

    private static TimeSpan ParseSeconds(string[] args, string name, TimeSpan fallback)
    {
        // Example: "--launch-timeout 700" exceeds 600 and yields the fallback.
        return int.TryParse(ParseOption(args, name), out var seconds)
            && seconds is > 0 and <= 600 ? TimeSpan.FromSeconds(seconds)
            :   fallback;
    }

    private static bool HasFlag(string[] args, string name)
    {
        return Array.Exists(args, arg => string.Equals(arg, name, StringComparison.Ordinal));
    }

    private static string ParseOption(string[] args, string name)
    {
        // Stops one short of the end, so a trailing option name without a value counts as absent.
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.Ordinal))
            {
                return args[index + 1];
            }
        }

        return null;
    }

    /// <summary>Human-readable only.</summary>
    private static void Error(string message)
    {
        // Goes to stderr because stdout carries the MCP byte stream and any text there would
        // corrupt it.
        Console.Error.WriteLine($"[galnerio-mcp] {message}");
    }
}
