namespace FenneRia.Licensing.Common;

/// <summary>
/// Request DTO for activating a license key on a new machine instance.
/// </summary>
public record LicenseActivateRequest
{
    /// <summary>The license key to activate.</summary>
    public string LicenseKey { get; init; } = "";

    /// <summary>Optional friendly name for this instance (e.g., "OFFICE-DESKTOP").</summary>
    public string InstanceName { get; init; } = "";

    /// <summary>Unique installation ID from InstallationIdentity.Resolve().</summary>
    public string InstallationId { get; init; } = "";

    /// <summary>Operating system type (e.g., "Windows_NT", "Linux", "Darwin").</summary>
    public string OsType { get; init; } = "";

    /// <summary>Application version (e.g., "1.3.1.0").</summary>
    public string AppVersion { get; init; } = "";
}
