namespace FenneRia.Services.Services.Licensing;

/// <summary>The license tiers a feature can require.</summary>
public enum LicenseTier
{
    /// <summary>
    /// Listed in ascending order of entitlement, Free being the lowest.
    /// </summary>
    Free,
    Pro,
    Enterprise
}

public enum LicenseStatus
{
    Unlicensed,

    Active,

    Expired,

    GracePeriod,

    Suspended
}
