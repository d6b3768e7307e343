using Microsoft.Extensions.Hosting;

namespace FenneRia.Hosting;

/// <summary>
/// <see cref="IHostApplicationLifetime"/> for the Photino window, which has no generic host to
/// raise these events: the app signals Started once its hosted services run, and the hosted
/// service runner signals Stopping and Stopped around their shutdown.
/// </summary>
public sealed class PhotinoHostApplicationLifetime : IHostApplicationLifetime, IDisposable
{
    private readonly CancellationTokenSource _started = new();
    private readonly CancellationTokenSource _stopping = new();
    private readonly CancellationTokenSource _stopped = new();

    public CancellationToken ApplicationStarted => _started.Token;

    public CancellationToken ApplicationStopping => _stopping.Token;

    public CancellationToken ApplicationStopped => _stopped.Token;

    /// <summary>
    /// Raises <see cref="ApplicationStopping"/>, as the generic host's lifetime does; closing the
    /// window is what ends the app.
    /// </summary>
    public void StopApplication() => SignalStopping();

    public void SignalStarted() => Signal(_started);

    public void SignalStopping() => Signal(_stopping);

    public void SignalStopped() => Signal(_stopped);

    /// <summary>Each event fires once; a repeat signal does nothing.</summary>
    private static void Signal(CancellationTokenSource source)
    {
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        _started.Dispose();
        _stopping.Dispose();
        _stopped.Dispose();
    }
}
