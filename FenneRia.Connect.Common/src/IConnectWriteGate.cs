namespace FenneRia.Connect.Common;

/// <summary>
/// Opt-in control-plane probe used by Connect catalog metadata and proof tooling to
/// decide whether a declared Write-class capability is currently runnable. Connect
/// capability transports fail closed and never start optional write assemblies by default.
/// </summary>
public interface IConnectWriteGate
{
    /// <summary>True only when optional Write execution units can run in this process.</summary>
    bool WritesEnabled { get; }
}
