namespace FenneRia.Common.Models.Cost;

/// <summary>
/// Represents the availability status and requirements for a specific cost analysis capability.
/// </summary>
[PublicAPI]
public sealed record CapabilityStatusDto(
    CostCapabilityGate Gate,
    bool IsAvailable,
    string RequiredPermission,
    string Explanation);
