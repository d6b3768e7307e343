namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// Last-modified window a search can be restricted to.
/// </summary>
public enum ModifiedRange
{
    /// <summary>
    /// OlderThan1Year is the only band that looks backward beyond a cutoff.
    /// </summary>
    Any,
    Last7Days,
    Last30Days,
    OlderThan1Year
}
