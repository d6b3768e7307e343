namespace FenneRia.Licensing.Common;

/// <summary>
/// Request DTO for POST /signup. Server mints an opaque <c>INST-XXXXXXXXXXXXXXXXXXXXX</c>
/// license key tied to (email + installation) and emails it for verification.
/// </summary>
public record LicenseSignupRequest
{
    /// <summary>Recipient email address. The minted license key is unusable until this email is confirmed.</summary>
    public string Email { get; init; } = "";

    /// <summary>Unique installation ID from InstallationIdentity.Resolve().</summary>
    public string InstallationId { get; init; } = "";

    /// <summary>Operating system type (e.g., "Windows_NT", "Linux", "Darwin").</summary>
    public string OsType { get; init; } = "";

    /// <summary>Application version (e.g., "1.6.0.0").</summary>
    public string AppVersion { get; init; } = "";
}
