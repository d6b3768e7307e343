namespace FenneRia.Connect.Mcp.Tools;

/// <summary>
/// The stable set of MCP tool names the Connect server exposes.
/// </summary>
public static class ConnectToolNames
{
    /// <summary>
    /// Every name carries the same "fenneria_" prefix, so clients holding tools from several
    /// servers can tell these apart. Clients call tools by these exact strings, so renaming one
    /// breaks existing callers.
    /// </summary>
    public const string Search = "fenneria_search";
    public const string ListLocations = "fenneria_list_locations";
    public const string GetItem = "fenneria_get_item";
    public const string ListFolder = "fenneria_list_folder";
    public const string GetIndexStatus = "fenneria_get_index_status";
    public const string RefreshIndex = "fenneria_refresh_index";
    public const string GetJob = "fenneria_get_job";
    public const string CreateFolder = "fenneria_create_folder";
    public const string RenameItem = "fenneria_rename_item";
    public const string MoveItem = "fenneria_move_item";
    /// <summary>
    /// Named recycle rather than delete, so the item is moved to the recycle bin instead of being
    /// removed outright.
    /// </summary>
    public const string RecycleItem = "fenneria_recycle_item";
    public const string UpdateItemMetadata = "fenneria_update_item_metadata";
    public const string CopyItem = "fenneria_copy_item";

    // --- Workspaces and cloud sources --------------------------------------
    public const string GetWorkspace = "fenneria_get_workspace";
    public const string MaterializeItem = "fenneria_materialize_item";
    public const string PushItem = "fenneria_push_item";
    public const string SearchContent = "fenneria_search_content";

    // --- Sync ---------------------------------------------------------------
    public const string ListSyncs = "fenneria_list_syncs";
    /// <summary>
    /// Sync tools share the singular "_sync_" stem, while listing uses the plural "syncs".
    /// </summary>
    public const string CreateSync = "fenneria_create_sync";
    public const string SyncNow = "fenneria_sync_now";
    public const string GetSyncConflicts = "fenneria_get_sync_conflicts";
    public const string ResolveSyncConflict = "fenneria_resolve_sync_conflict";
    public const string UpdateSync = "fenneria_update_sync";
    public const string DeleteSync = "fenneria_delete_sync";
}
