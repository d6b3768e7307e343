/*
 * Groups the shortcut ids into global, files and analyze areas; the part of each value before the
 * dot names its group.
 */
namespace FenneRia.Services.Services;

// "context.action" string constants for shortcut identity.
public static class ShortcutIds
{
    // Global
    public const string GlobalSearch = "global.search";
    public const string GlobalSettings = "global.settings";
    public const string GlobalHelp = "global.help";

    // Files
    public const string FilesRefresh = "files.refresh";
    /// <summary>
    /// Multi-word actions use camelCase after the dot, as in files.toggleDrawer and
    /// files.selectAll.
    /// </summary>
    public const string FilesDelete = "files.delete";
    public const string FilesRename = "files.rename";
    public const string FilesToggleDrawer = "files.toggleDrawer";
    public const string FilesSelectAll = "files.selectAll";
    public const string FilesNewFolder = "files.newFolder";
    public const string FilesFocusSearch = "files.focusSearch";
    public const string FilesEscape = "files.escape";

    // Analyze
    public const string AnalyzeScan = "analyze.scan";
    /// <summary>
    /// Const values are compiled into the code that uses them, so a changed value takes effect in
    /// other assemblies only after they are rebuilt.
    /// </summary>
    public const string AnalyzeCustomize = "analyze.customize";
}
