/*
 * Declares the enums that classify a module by distribution, trust, authenticity, entitlement,
 * category and availability. Each one carries the string enum converter, so JSON holds member
 * names, and reading an unknown name fails.
 */
using System.Text.Json.Serialization;

namespace FenneRia.Common.Models.Modules;

/// <summary>
/// The string converter writes and reads these by member name, so renaming a member breaks stored
/// or exchanged JSON, while reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleDistributionKind
{
    Bundled,
    LocalPackage,
    RemotePackage,
    PrivateCatalogPackage,
    FirstPartyBundled,
    BundledWithApp
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleTrustLevel
{
    /// <summary>
    /// FirstParty is the zero member, so an unset ModuleTrustLevel field reads as FirstParty rather
    /// than Unspecified.
    /// </summary>
    FirstParty,
    CertifiedPartner,
    CustomerAuthored,
    Experimental,
    Untrusted,
    Unspecified,
    BundledSigned
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleAuthenticity
{
    TrustedBundled,
    ValidSignedPackage,
    InvalidSignature,
    Unsigned,
    Unknown
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleEntitlementLevel
{
    /// <summary>
    /// Free is the zero member, so an unset entitlement level reads as Free; None has the value 7.
    /// </summary>
    Free,
    ModulePro,
    Bundle,
    Enterprise,
    HighAssurance,
    Msp,
    Preview,
    None,
    Standard,
    Advanced,
    Observe,
    Attribute,
    Write,
    Administer,
    Ephemeral
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleEntitlementStatus
{
    /// <summary>
    /// Unlicensed is the zero member and so the default status.
    /// </summary>
    Unlicensed,
    Active,
    Expired,
    GracePeriod,
    Suspended,
    Denied,
    Revoked,
    Trial,
    Unavailable
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleCategory
{
    Prepare,
    Optimize,
    Protect,
    Recover,
    Evaluate,
    Observe,
    Automate,
    IndustryPack,
    Custom,
    Default,
    Finance,
    Security,
    AI,
    Assessment,
    Governance,
    Reporting,
    Explorer
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleAvailability
{
    /// <summary>
    /// Available is the zero member, so an unset availability reads as Available rather than
    /// Unknown.
    /// </summary>
    Available,
    IncompatiblePlatform,
    MissingDependency,
    InvalidSignature,
    DisabledByPolicy,
    NotInstalled,
    Unknown
}
