using System;

namespace FenneRia.Connect.Common;

/// <summary>
/// Receives one record per capability dispatch outcome. Implementations typically write
/// to the operator-controlled audit store (<c>CONNECT_AUDIT_ENABLED</c>). The interface
/// is intentionally narrow: capability name, risk class, success/failure, duration. The
/// <see cref="CapabilityErrorCode"/> is included only when the call did not succeed —
/// implementations should not log query parameters, request bodies, or response payloads.
/// </summary>
public interface IConnectAuditSink
{
    /// <summary>Record a single dispatch outcome.</summary>
    void Record(
        string capability,
        RiskClass risk,
        string outcome,
        TimeSpan duration,
        CapabilityContext context);
}
