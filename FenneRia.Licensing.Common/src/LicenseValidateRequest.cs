namespace FenneRia.Licensing.Common;

/// <summary>
/// Request DTO for validating a license key against a machine instance.
/// </summary>
public record LicenseValidateRequest
{
    /// <summary>The license key to validate.</summary>
    public string LicenseKey { get; init; } = "";

    /// <summary>Instance ID received from a prior activate call.</summary>
    public string InstanceId { get; init; } = "";

    /// <summary>Unique installation ID from InstallationIdentity.Resolve().</summary>
    public string InstallationId { get; init; } = "";

    /// <summary>Operating system type (e.g., "Windows_NT", "Linux", "Darwin").</summary>
    public string OsType { get; init; } = "";

    /// <summary>Application version (e.g., "1.3.1.0").</summary>
    public string AppVersion { get; init; } = "";
}
