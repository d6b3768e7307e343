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
    PrivateCatalogPackage
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleTrustLevel
{
    FirstParty,
    CertifiedPartner,
    CustomerAuthored,
    Experimental,
    Untrusted
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleAuthenticityStatus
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
    Free,
    ModulePro,
    Bundle,
    Enterprise,
    HighAssurance,
    Msp,
    Preview
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleEntitlementStatus
{
    Unlicensed,
    Active,
    Expired,
    GracePeriod,
    Suspended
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
    Custom
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleAvailabilityStatus
{
    Available,
    IncompatiblePlatform,
    MissingDependency,
    InvalidSignature,
    DisabledByPolicy,
    NotInstalled,
    Unknown
}
