namespace FenneRia.Common.Models.Cost;

/// <summary>
/// Capability gate a cost line item depends on.
/// </summary>
public enum CostCapabilityGate
{
    /// <summary>Ungated; no admission required.</summary>
    None = 0,

    /// <summary>Requires access to subscribed SKUs.</summary>
    SubscribedSkus = 1,

    /// <summary>Requires access to sign-in activity.</summary>
    SignInActivity = 2,

    /// <summary>Requires access to usage reports.</summary>
    UsageReports = 3,

    /// <summary>Requires recycle bin enumeration.</summary>
    RecycleBinEnumeration = 4,

    /// <summary>Requires opting in to version listing.</summary>
    VersionListingOptIn = 5
}
