namespace FenneRia.Common.Models.Modules;

/// <summary>
/// One module grant from a validated licence. A Denied entitlement carries no level: setting a
/// level above None on it throws <see cref="ArgumentException"/>.
/// </summary>
public sealed record ModuleEntitlement
{
    private readonly ModuleEntitlementLevel _grantedLevel;
    private readonly ModuleEntitlementStatus _status;

    public required ModuleId ModuleId { get; init; }

    public ModuleEntitlementLevel GrantedLevel
    {
        get => _grantedLevel;
        init { _grantedLevel = value; EnsureNoDeniedGrant(); }
    }

    public ModuleEntitlementStatus Status
    {
        get => _status;
        init { _status = value; EnsureNoDeniedGrant(); }
    }

    public LicenseProviderId Provider { get; init; }

    /// <summary>End of the grant in UTC; null when it does not expire.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// True while the grant can be used: its status is Active, Trial or GracePeriod and it has not
    /// expired.
    /// </summary>
    public bool IsInEffect =>
        Status is ModuleEntitlementStatus.Active or ModuleEntitlementStatus.Trial or ModuleEntitlementStatus.GracePeriod
        && (ExpiresAt is null || ExpiresAt > DateTimeOffset.UtcNow);

    private void EnsureNoDeniedGrant()
    {
        if (_status == ModuleEntitlementStatus.Denied && _grantedLevel != ModuleEntitlementLevel.None)
            throw new ArgumentException($"A denied entitlement cannot grant level {_grantedLevel}.");
    }
}
