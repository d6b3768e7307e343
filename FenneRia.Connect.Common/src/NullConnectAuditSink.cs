/*
 * Audit sink whose Record ignores all its arguments and does nothing; Instance is one shared copy.
 */
using System;

namespace FenneRia.Connect.Common;

public sealed class NullConnectAuditSink : IConnectAuditSink
{
    public static readonly NullConnectAuditSink Instance = new();

    public void Record(string capability, RiskClass risk, string outcome, TimeSpan duration, CapabilityContext context)
    {
    }
}
