namespace FenneRia.Connect.Common.Search;

/// <summary>
/// Search scope, from everything indexed down to chosen sites or libraries.
/// </summary>
public enum SearchScope
{
    AllIndexed,
    Sites,
    Libraries,

    /// <summary>Another name for <see cref="AllIndexed"/>, the scope a request starts with.</summary>
    Default = AllIndexed
}
