using FenneRia.Licensing.Common;

namespace FenneRia.Services.Services.Licensing;

/// <summary>Thrown by <see cref="ILicenseService.EnsureFeature"/> when the licence does not cover a feature.</summary>
public sealed class LicenseRequiredException(string feature, LicenseTier requiredTier)
    : InvalidOperationException($"The '{feature}' feature requires a {requiredTier} license.")
{
    public string Feature { get; } = feature;
    public LicenseTier RequiredTier { get; } = requiredTier;
}
