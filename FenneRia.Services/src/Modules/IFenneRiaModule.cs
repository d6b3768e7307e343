namespace FenneRia.Services.Services.Modules;

/// <summary>
/// Module registration contract.
/// </summary>
public interface IFenneRiaModule
{
    /// <summary>Module id.</summary>
    FenneRia.Common.Models.Modules.ModuleId Id { get; }

    /// <summary>Register the module into the supplied context.</summary>
    void Register(ModuleRegistrationContext context);
}
