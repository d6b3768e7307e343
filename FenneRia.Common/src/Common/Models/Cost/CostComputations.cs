namespace FenneRia.Common.Models.Cost;

public sealed record CostScope(CostScopeType ScopeType = CostScopeType.Tenant, string? ScopeId = null)
{
    /// <summary>
    /// Records compare by value, so new CostScope() equals this shared instance.
    /// </summary>
    public static readonly CostScope Tenant = new(CostScopeType.Tenant);

    /// <summary>
    /// Any unlisted scope type falls back to the tenant label. A null ScopeId leaves a bare prefix
    /// such as "Site: ".
    /// </summary>
    public string Label => ScopeType switch
    {
        CostScopeType.Tenant => "All sites",
        CostScopeType.Site => $"Site: {ScopeId}",
        CostScopeType.Library => $"Library: {ScopeId}",
        _ => "All sites"
    };
}

/// <summary>
/// A single subscribed SKU observed in the tenant.
/// </summary>
public sealed record SubscribedSkuData(
    string SkuId,
    string SkuPartNumber,
    int PrepaidEnabledUnits,
    int PrepaidSuspendedUnits,
    int PrepaidWarningUnits,
    int ConsumedUnits)
{
    /// <summary>
    /// Enabled seats not yet consumed. Clamped to zero because over-assignment
    /// shouldn't surface as negative waste.
    /// </summary>
    public int UnassignedUnits => Math.Max(0, PrepaidEnabledUnits - ConsumedUnits);
}

/// <summary>
/// A single dormant user observed for cost purposes.
/// LastSignInUtc is null when no sign-in is known for this user.
/// </summary>
public sealed record DormantUserData(
    string UserId,
    string UserPrincipalName,
    DateTime? LastSignInUtc,
    IReadOnlyList<string> AssignedSkuIds);
