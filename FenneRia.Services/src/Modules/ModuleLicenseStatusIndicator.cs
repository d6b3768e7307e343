namespace FenneRia.Services.Services.Modules;

/// <summary>
/// License status hint shown on a module card.
/// </summary>
public enum ModuleLicenseStatusIndicator
{
    /// <summary>
    /// None means no license status warning is shown.
    /// </summary>
    None,
    Expiring,
    Expired,
    Suspended
}
