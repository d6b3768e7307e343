namespace FenneRia.Connect.Common;

/// <summary>
/// Determines whether the tenant has accepted the Connect Write entitlement. Keep this broader than
/// local <c>CONNECT_ENABLE_WRITE_TOOLS</c> so tenant admission and signed delegation
/// can satisfy the license dimension without changing the Connect server runtime gate.
/// </summary>
public interface IConnectEntitlementGate
{
    /// <summary>True when this process is authorized to execute Write tools.</summary>
    bool WriteToolsEntitled { get; }
}
