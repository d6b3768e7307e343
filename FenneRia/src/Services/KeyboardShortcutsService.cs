namespace FenneRia.Services.Services;

/// <summary>A global key combination, such as "Ctrl+Shift+T", and the id it is dispatched by.</summary>
public sealed record KeyboardShortcut(string Id, string Combo);

/// <summary>
/// The app's global keyboard shortcuts. KeyboardShortcutsListener installs <see cref="All"/> in the
/// page and hands each matched id to <see cref="Dispatch"/>, which raises that shortcut's event;
/// the layout, the file grid and the search components subscribe to the events they act on.
/// </summary>
public sealed class KeyboardShortcutsService
{
    public IReadOnlyList<KeyboardShortcut> All { get; } =
    [
        new("workspace.next-tab", "Ctrl+Tab"),
        new("workspace.previous-tab", "Ctrl+Shift+Tab"),
        new("workspace.close-tab", "Ctrl+W"),
        new("workspace.reopen-tab", "Ctrl+Shift+T"),
        // The order of the view modes, as the toolbar's "(Ctrl+n)" hints give it.
        new("workspace.details-view", "Ctrl+1"),
        new("workspace.tree-view", "Ctrl+2"),
        new("workspace.list-view", "Ctrl+3"),
        new("workspace.icons-view", "Ctrl+4"),
        new("files.toggle-drawer", "Alt+Enter"),
        new("files.escape", "Escape"),
        new("files.refresh", "F5"),
        new("files.delete", "Delete"),
        new("files.rename", "F2"),
        new("files.new-folder", "Ctrl+Shift+N"),
        new("files.focus-search", "Ctrl+Shift+F"),
        new("focus-search", "Ctrl+K"),
    ];

    public event Action? OnWorkspaceNextTab;
    public event Action? OnWorkspacePreviousTab;
    public event Action? OnWorkspaceCloseTab;
    public event Action? OnWorkspaceReopenTab;
    public event Action? OnWorkspaceDetailsView;
    public event Action? OnWorkspaceTreeView;
    public event Action? OnWorkspaceListView;
    public event Action? OnWorkspaceIconsView;
    /// <summary>Shows or hides the Properties panel.</summary>
    public event Action? OnFilesToggleDrawer;
    public event Action? OnFilesEscape;
    public event Action? OnFilesRefresh;
    public event Action? OnFilesDelete;
    public event Action? OnFilesRename;
    public event Action? OnFilesNewFolder;
    /// <summary>Opens the advanced search.</summary>
    public event Action? OnFilesFocusSearch;
    /// <summary>Focuses the search box.</summary>
    public event Action? OnFocusSearch;

    /// <summary>Raises the event of the shortcut with this id; an unknown id does nothing.</summary>
    public void Dispatch(string id)
    {
        var handler = id switch
        {
            "workspace.next-tab" => OnWorkspaceNextTab,
            "workspace.previous-tab" => OnWorkspacePreviousTab,
            "workspace.close-tab" => OnWorkspaceCloseTab,
            "workspace.reopen-tab" => OnWorkspaceReopenTab,
            "workspace.details-view" => OnWorkspaceDetailsView,
            "workspace.tree-view" => OnWorkspaceTreeView,
            "workspace.list-view" => OnWorkspaceListView,
            "workspace.icons-view" => OnWorkspaceIconsView,
            "files.toggle-drawer" => OnFilesToggleDrawer,
            "files.escape" => OnFilesEscape,
            "files.refresh" => OnFilesRefresh,
            "files.delete" => OnFilesDelete,
            "files.rename" => OnFilesRename,
            "files.new-folder" => OnFilesNewFolder,
            "files.focus-search" => OnFilesFocusSearch,
            "focus-search" => OnFocusSearch,
            _ => null
        };
        handler?.Invoke();
    }
}
