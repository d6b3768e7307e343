namespace FenneRia.Connect.Common.Search;

/// <summary>
/// Search scope, from everything indexed down to chosen sites or libraries.
/// </summary>
public enum SearchScope
{
    AllIndexed,
    Sites,
    Libraries
}
