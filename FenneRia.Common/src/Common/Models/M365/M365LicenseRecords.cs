namespace FenneRia.Common.Models.M365;

/// <summary>
/// Represents a single static snapshot row for a Microsoft 365 subscribed SKU.
/// </summary>
[PublicAPI]
public sealed record M365SubscribedSkuRecord(
    string SkuId,
    string SkuPartNumber,
    int PrepaidEnabledUnits,
    int PrepaidSuspendedUnits,
    int PrepaidWarningUnits,
    int ConsumedUnits,
    DateTime ScannedAtUtc);

/// <summary>
/// Represents a single static snapshot row for an M365 user license assignment.
/// </summary>
[PublicAPI]
public sealed record M365UserLicenseRecord(
    string UserId,
    string UserPrincipalName,
    DateTime? LastSignInUtc,
    IReadOnlyList<string> AssignedSkuIds,
    DateTime ScannedAtUtc);
