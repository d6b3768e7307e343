using FenneRia.Common.Models.Search;
using FenneRia.State;

namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// Resolves the default scope for a search from the current navigation state.
///
/// <para>Lives outside the Blazor component so the resolution order is unit-testable without
/// standing up a renderer. A folder being open wins over everything: searching from inside a
/// folder means "search here". Otherwise a connected library scopes to that library, then to the
/// site, then to everything the account can reach.</para>
/// </summary>
internal static class SearchScopeResolver
{
    public static SearchScope ResolveDefaultScope(AppState state)
    {
        // An empty path counts as no open folder, the same as null. At a library root the search
        // therefore scopes to the library.
        if (!string.IsNullOrEmpty(state.CurrentPath))
            return SearchScope.CurrentFolder;
        if (state.CurrentLibrary != null)
            return SearchScope.CurrentLibrary;
        if (state.CurrentSite != null)
            return SearchScope.CurrentSite;
        // This is the fallback when no folder, library or site is selected.
        return SearchScope.All;
    }
}
