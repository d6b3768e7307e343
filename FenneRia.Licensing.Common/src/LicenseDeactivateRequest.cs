namespace FenneRia.Licensing.Common;

/// <summary>
/// Request DTO for deactivating (releasing) a license instance slot.
/// </summary>
public record LicenseDeactivateRequest
{
    /// <summary>The license key to deactivate.</summary>
    public string LicenseKey { get; init; } = "";

    /// <summary>The instance ID to release.</summary>
    public string InstanceId { get; init; } = "";

    /// <summary>Installation ID of the machine requesting deactivation.</summary>
    public string InstallationId { get; init; } = "";
}
