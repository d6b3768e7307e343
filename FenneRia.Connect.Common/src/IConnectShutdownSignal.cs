namespace FenneRia.Connect.Common;

/// <summary>
/// Narrow cooperative shutdown view used by Connect so the shared
/// <c>FenneRia.Connect.Common</c> assembly does not need to depend on
/// <c>Microsoft.Extensions.Hosting.IHostApplicationLifetime</c>. The host implements
/// this interface by bridging <c>IHostApplicationLifetime.ApplicationStopping</c>; tests
/// and non-host callers can supply their own implementation.
/// </summary>
public interface IConnectShutdownSignal
{
    /// <summary>
    /// True once the host has signaled that Connect is stopping. Capability handlers may call
    /// this before starting long-running work to keep in-flight requests from racing the
    /// shutdown grace window.
    /// </summary>
    bool IsShuttingDown { get; }
}
