namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// File-size band a search can be restricted to.
/// </summary>
public enum SizeRange
{
    /// <summary>
    /// Any means no size filter.
    /// </summary>
    Any,
    UnderOneMb,
    OneToTenMb,
    TenToHundredMb,
    OverHundredMb
}
