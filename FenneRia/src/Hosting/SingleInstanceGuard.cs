using System.IO.Pipes;
using System.Net.Sockets;
using FenneRia.Connect.Mcp.Hosting;
using Microsoft.Extensions.Logging;

namespace FenneRia.Hosting;

/// <summary>
/// Keeps one windowed app per data root. The first process holds a lock file under the data root
/// open exclusively and listens on a local endpoint (a Unix socket beside the Connect socket, a
/// named pipe on Windows); a later process fails to take the lock, connects to that endpoint and
/// asks the first to raise its window. The OS drops the lock when its holder exits, however it
/// exits.
/// </summary>
public sealed class SingleInstanceGuard : IAsyncDisposable
{
    /// <summary>The one byte a second start sends.</summary>
    private const byte ActivateSignal = 1;

    private static readonly TimeSpan SignalTimeout = TimeSpan.FromSeconds(5);

    private readonly FileStream _lock;
    private readonly ILocalEndpointListener _listener;
    private readonly CancellationTokenSource _stopping = new();
    private Task _listening = Task.CompletedTask;

    private SingleInstanceGuard(FileStream lockFile, ILocalEndpointListener listener)
    {
        _lock = lockFile;
        _listener = listener;
    }

    /// <summary>
    /// Takes the instance lock and binds the signal endpoint, or returns null when another
    /// process holds the lock. A second start that connects before <see cref="BeginListening"/>
    /// waits in the endpoint's queue until listening begins.
    /// </summary>
    public static SingleInstanceGuard? TryAcquire(string dataRoot, string appName)
    {
        Directory.CreateDirectory(dataRoot);
        FileStream lockFile;
        try
        {
            lockFile = new FileStream(LockPath(dataRoot, appName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }

        var listener = CreateListener(dataRoot, appName);
        try
        {
            listener.Bind();
        }
        catch
        {
            listener.DisposeAsync().AsTask().GetAwaiter().GetResult();
            lockFile.Dispose();
            throw;
        }

        return new SingleInstanceGuard(lockFile, listener);
    }

    /// <summary>
    /// Asks the process that holds the lock to raise its window. False when nothing answered, so
    /// the caller can start on its own.
    /// </summary>
    public static bool TrySignalExistingInstance(string dataRoot, string appName)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var pipe = new NamedPipeClientStream(".", PipeName(appName), PipeDirection.Out, PipeOptions.CurrentUserOnly);
                pipe.Connect(SignalTimeout);
                pipe.WriteByte(ActivateSignal);
                pipe.Flush();
                return true;
            }

            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.SendTimeout = (int)SignalTimeout.TotalMilliseconds;
            socket.Connect(new UnixDomainSocketEndPoint(SocketPath(dataRoot, appName)));
            socket.Send([ActivateSignal]);
            return true;
        }
        catch (Exception ex) when (ex is IOException or SocketException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Calls <paramref name="activate"/>, on a pool thread, each time a second start signals.</summary>
    public void BeginListening(Action activate, ILogger logger)
    {
        _listening = Task.Run(() => ListenAsync(activate, logger, _stopping.Token));
    }

    private async Task ListenAsync(Action activate, ILogger logger, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                await using var stream = await _listener.AcceptAsync(stopping).ConfigureAwait(false);
                var signal = new byte[1];
                if (await stream.ReadAsync(signal, stopping).ConfigureAwait(false) == 1 && signal[0] == ActivateSignal)
                {
                    activate();
                }
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "A second start could not raise this window");
                // A broken endpoint fails every accept at once; the pause keeps that from spinning.
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private static ILocalEndpointListener CreateListener(string dataRoot, string appName) =>
        OperatingSystem.IsWindows()
            ? new NamedPipeEndpointListener(PipeName(appName), 1)
            : new UnixSocketEndpointListener(SocketPath(dataRoot, appName), 1);

    private static string LockPath(string dataRoot, string appName) => Path.Combine(dataRoot, $"{appName}.instance.lock");

    private static string SocketPath(string dataRoot, string appName) =>
        Path.Combine(dataRoot, ConnectEndpoint.DirectoryName, $"{appName}.instance.sock");

    private static string PipeName(string appName) => $"{appName}.instance";

    /// <summary>Stops listening, removes the endpoint and releases the lock, in that order.</summary>
    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        await _listener.DisposeAsync().ConfigureAwait(false);
        try
        {
            await _listening.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        _lock.Dispose();
        _stopping.Dispose();
    }
}
