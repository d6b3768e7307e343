namespace FenneRia.Services.Services.Modules;

/// <summary>
/// Primary action shown on a module card.
/// </summary>
public enum ModuleCardCta
{
    /// <summary>
    /// None means the card shows no buy or upgrade action.
    /// </summary>
    None,
    Buy,
    Upgrade
}
