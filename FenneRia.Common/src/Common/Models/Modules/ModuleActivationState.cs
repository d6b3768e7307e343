namespace FenneRia.Common.Models.Modules;

/// <summary>
/// The settings which control a module's activation.
/// </summary>
public sealed record ModuleActivationState
{
    /// <summary>
    /// The identity of the module whose activation this state represents.
    /// </summary>
    public required ModuleId ModuleId { get; init; }

    /// <summary>
    /// Indicates whether the module is activated.
    /// </summary>
    public required bool IsEnabled { get; init; }

    /// <summary>
    /// The UTC date and time when the module was activated,
    /// or <see langword="null"/> if the module has never been activated.
    /// </summary>
    public DateTimeOffset? EnabledAtUtc { get; init; }

    /// <summary>
    /// The identifier of the user who activated the module,
    /// or <see langword="null"/> if the module has never been activated.
    /// </summary>
    public string? EnabledBy { get; init; }

    /// <summary>
    /// A JSON document containing the persisted configuration of the module,
    /// or <see langword="null"/> if the module has never been persisted.
    /// </summary>
    public string? ConfigurationJson { get; init; }
}
