namespace FenneRia.Services.Services.Modules;

/// <summary>
/// Registers every module with the shell after sign-in: each <see cref="IFenneRiaModule"/>
/// contributes its navigation entries through the nav registry, in one batch.
/// </summary>
public sealed class ModuleBootstrapper
{
    private readonly IEnumerable<IFenneRiaModule> _modules;
    private readonly INavRegistry? _nav;

    public ModuleBootstrapper(IEnumerable<IFenneRiaModule> modules, INavRegistry? nav = null)
    {
        _modules = modules;
        _nav = nav;
    }

    public void Bootstrap()
    {
        using var batch = _nav?.BeginBatch();
        _nav?.Clear();
        foreach (var module in _modules)
        {
            module.Register(new ModuleRegistrationContext
            {
                ModuleId = module.Id,
                Services = new FenneRiaContributionServices { Nav = _nav },
            });
        }
    }
}
