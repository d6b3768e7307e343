using FenneRia.Common.Models.Modules;
using FenneRia.Licensing.Common;

namespace FenneRia.Services.Services.Licensing;

/// <summary>
/// The licence as the app holds it: what <see cref="LicenseService"/> loads, activates,
/// revalidates and raises. A new state is Free on the Free tier with no key and no module
/// entitlements.
/// </summary>
public sealed record LicenseState
{
    public LicenseStatus Status { get; init; } = LicenseStatus.Free;
    public LicenseTier Tier { get; init; } = LicenseTier.Free;

    /// <summary>The plain key; stored only through <see cref="SecretProtection"/>, never logged.</summary>
    public string? LicenseKey { get; init; }
    public string? InstanceId { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public DateTime? LastValidated { get; init; }
    public DateTime? GraceDeadline { get; init; }
    public string? CustomerEmail { get; init; }
    public string? CustomerName { get; init; }

    /// <summary>Why the last activation or revalidation was refused; null after a success.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Per-module grants from the last validated response; not persisted.</summary>
    public ModuleEntitlementSet Entitlements { get; init; } = ModuleEntitlementSet.Empty;

    /// <summary>The expiry under the name the Settings page reads.</summary>
    public DateTime? Expires => ExpiresAt;

    /// <summary>Whole days left before <see cref="GraceDeadline"/>, rounded up; 0 without one.</summary>
    public int GraceDaysRemaining => GraceDeadline is { } deadline
        ? Math.Max(0, (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalDays))
        : 0;
}
