namespace FenneRia.Services.Services.Modules;

/// <summary>
/// Context handed to <see cref="IFenneRiaModule.Register"/> during
/// host assembly.
/// </summary>
public sealed class ModuleRegistrationContext
{
    /// <summary>
    /// Identifier of the module being initialized.
    /// </summary>
    public required Common.Models.Modules.ModuleId ModuleId { get; init; }

    /// <summary>
    /// Registration accessors for shell-owned nav and page composition.
    /// </summary>
    public required FenneRiaContributionServices Services { get; init; }
}

/// <summary>
/// Registration accessors visible to modules during setup.
/// </summary>
public sealed class FenneRiaContributionServices
{
    /// <summary>
    /// Host navigation registry DI service.
    /// May be null thus peripheral code must respect.
    /// </summary>
    public required INavRegistry? Nav { get; init; }
}
