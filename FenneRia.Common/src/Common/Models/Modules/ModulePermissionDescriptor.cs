namespace FenneRia.Common.Models.Modules;

/// <summary>
/// An OS- or integration-level permission a module needs (network access, registry key
/// read/write, log-file path read, etc.). Used by the S-4 permission registrar and
/// discovery surfaces to present "this module needs to do X" prompts and to gate
/// activation permission availability.
/// </summary>
public sealed record ModulePermissionDescriptor
{
    /// <summary>
    /// The provider or scope the module needs the permission within (e.g.
    /// <c>"CommonPointProvider"</c>, <c>"Network"</c>, <c>"Registry"</c>,
    /// <c>"LogReader"</c>).
    /// </summary>
    /// <remarks>
    /// Free-form for now; providers conventionally use their <c>GetType().Name</c> as the
    /// string, so for a future permission consumer the natural translation is
    /// to compare against the runtime provider's <c>GetType().Name</c> at activation
    /// time.
    /// </remarks>
    public required string Provider { get; init; }

    /// <summary>
    /// The specific permission string within <see cref="Provider"/> that the module
    /// needs. Examples:
    /// <list type="bullet">
    /// <item><description>
    /// For Web Assessment: e.g. <c>ProfileExtensions</c>, <c>SafariExtension</c>,
    /// <c>ParentalControls</c>, <c>ContentBlockers</c>,
    /// <c>CompetitorBrowserProfiles</c>, <c>BrowserLogs</c>,
    /// <c>FirefoxPrefsDirectory</c>.
    /// </description></item>
    /// <item><description>
    /// For platform modules: e.g. <c>"Network"</c>, <c>"Registry"</c>,
    /// <c>"LogReader"</c>.
    /// </description></item>
    /// </list>
    /// </summary>
    public required string Permission { get; init; }

    /// <summary>
    /// Reason the permission is needed, surfaced to the user when the consent gate fires
    /// and to operator audit logs (never inside <c>Logging/logs/**</c>).
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>
    /// When <c>true</c>, the free <c>Check Assessment</c> (RunCheck) flow does NOT require
    /// this permission to be available — the action stays enabled and runs through the
    /// limited / no-plan path. <c>false</c> (default) means the permission is required for
    /// any RunCheck invocation.
    /// </summary>
    public bool RequiredForFreeAssessment { get; init; }

    /// <summary>
    /// When <c>true</c>, the <c>Remediate Assessment</c> (RunRemediation) flow does NOT
    /// require this permission to be available — the action stays enabled and runs through
    /// the limited / no-plan path. <c>false</c> (default) means the permission is required
    /// for any RunRemediation invocation.
    /// </summary>
    public bool RequiredForRemediation { get; init; }
}
