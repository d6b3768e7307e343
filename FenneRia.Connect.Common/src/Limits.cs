using System;

namespace FenneRia.Connect.Common;

// Bounds for page sizes, argument lengths and call rates; every tool timeout is driven
// by the risk classification rather than a one-off value.
public static class Limits
{
    /// <summary>
    /// Upper bound for any requested page size; both defaults, 50 and 100, sit below it.
    /// </summary>
    public const int MaxPageLimit = 200;
    public const int DefaultSearchPageLimit = 50;
    public const int DefaultFolderPageLimit = 100;

    public const int MaxTextArgumentLength = 512;
    public const int MaxArrayArgumentLength = 64;
    public const int MaxRefreshTargets = 25;

    public const int MaxCallsPerMinute = 60;
    public const int MaxConcurrentCallsPerConnection = 8;

    public static readonly TimeSpan SafeCallTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MutatingCallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Every risk other than Safe, including undefined enum values, gets the longer 60-second
    /// timeout.
    /// </summary>
    public static TimeSpan TimeoutFor(RiskClass risk) => risk switch
    {
        RiskClass.Safe => SafeCallTimeout,
        _ => MutatingCallTimeout,
    };
}
