/*
 * Holds a one-way shutdown flag shared across threads; once Signal sets it, it stays set.
 */
using System.Threading;

namespace FenneRia.Connect.Common;

public sealed class ConnectShutdownSignal : IConnectShutdownSignal
{
    private int _shuttingDown;

    public bool IsShuttingDown => Volatile.Read(ref _shuttingDown) == 1;

    public void Signal() => Volatile.Write(ref _shuttingDown, 1);
}
