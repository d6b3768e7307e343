namespace FenneRia.Services.Services.Modules;

/// <summary>
/// License label shown on a module card.
/// </summary>
public enum ModuleLicenseLabel
{
    /// <summary>
    /// The label shown on a module's card.
    /// </summary>
    Free,
    Pro
}
