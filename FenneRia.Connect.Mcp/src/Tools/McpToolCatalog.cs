/*
 * Builds the set of MCP tools the endpoint exposes by wrapping methods of one ConnectTools
 * instance. Each tool gets its annotations from one of four helpers: read-only, local effect,
 * additive or destructive. Every tool routes through one ToolInvocation, so all calls share the
 * same governor, audit sink and context factory. The read-only tools and the index refresh are
 * always present, and further tools appear only as the entitlement and write gates allow. The
 * gates are read only while building, so the resulting collection reflects their values at that
 * moment.
 */
using ModelContextProtocol.Server;
using FenneRia.Connect.Common;
using FenneRia.Connect.Mcp.Mapping;

namespace FenneRia.Connect.Mcp.Tools;

/// <summary>Builds the endpoint's registered tool surface.</summary>
internal static class McpToolCatalog
{
    internal static McpServerPrimitiveCollection<McpServerTool> Build(
        ISearchCapability search, ICatalogCapability catalog, IItemCapability items, IIndexCapability index,
        IJobCapability jobs, IMutationCapability mutations, IWorkspaceCapability workspace, ISyncCapability syncs,
        IConnectWriteGate writeGate, IConnectEntitlementGate entitlement,
        Microsoft.Extensions.Logging.ILogger logger, Func<CapabilityContext> contextFactory, CallGovernor governor,
        IConnectAuditSink audit)
    {
        var tools = new ConnectTools(search, catalog, items, index, jobs, mutations, workspace, syncs,
            new ToolInvocation(logger, contextFactory, governor, audit));
        var collection = new McpServerPrimitiveCollection<McpServerTool>();

        // Eleven tools are registered unconditionally: ten read-only ones plus the index refresh.
        collection.Add(ReadOnly(tools.SearchAsync, "fenneria_search", "Search FenneRia index"));
        collection.Add(ReadOnly(tools.ListLocationsAsync, "fenneria_list_locations", "List configured locations"));
        collection.Add(ReadOnly(tools.GetItemAsync, "fenneria_get_item", "Get item metadata"));
        collection.Add(ReadOnly(tools.ListFolderAsync, "fenneria_list_folder", "List folder contents"));
        collection.Add(ReadOnly(tools.GetIndexStatusAsync, "fenneria_get_index_status", "Get index status"));
        collection.Add(ReadOnly(tools.GetJobAsync, "fenneria_get_job", "Get job status"));
        // Refreshing the index changes local state, so it takes the local-effect annotation: not
        // read-only, yet still idempotent and non-destructive.
        collection.Add(LocalEffect(tools.RefreshIndexAsync, "fenneria_refresh_index", "Refresh index"));
        collection.Add(ReadOnly(tools.GetWorkspaceAsync, "fenneria_get_workspace", "Get workspace"));
        collection.Add(ReadOnly(tools.SearchContentAsync, "fenneria_search_content", "Search file contents"));
        collection.Add(ReadOnly(tools.ListSyncsAsync, "fenneria_list_syncs", "List syncs"));
        collection.Add(ReadOnly(tools.GetSyncConflictsAsync, "fenneria_get_sync_conflicts", "Get sync conflicts"));

        // Independent gates: the sync tools exist only when the install is entitled for writes;
        // the file mutations additionally require write mode. Sync creation is not a file
        // mutation, so it needs entitlement but not write mode.
        if (entitlement.WriteToolsEntitled)
        {
            collection.Add(LocalEffect(tools.MaterializeItemAsync, "fenneria_materialize_item", "Materialize item"));
            collection.Add(LocalEffect(tools.CreateSyncAsync, "fenneria_create_sync", "Create sync"));
            collection.Add(LocalEffect(tools.UpdateSyncAsync, "fenneria_update_sync", "Update sync"));
            collection.Add(LocalEffect(tools.DeleteSyncAsync, "fenneria_delete_sync", "Delete sync"));
            // Unlike the other four entitlement-only tools, conflict resolution is annotated
            // destructive, so clients see it as neither idempotent nor harmless to retry.
            collection.Add(Destructive(tools.ResolveSyncConflictAsync, "fenneria_resolve_sync_conflict",
                "Resolve sync conflict"));
        }

        // Both conditions must hold, so write mode without entitlement registers none of these
        // eight tools. Folder creation, copy and sync-now are additive, meaning a retry may create
        // another entity; the other five are destructive.
        if (writeGate.WritesEnabled && entitlement.WriteToolsEntitled)
        {
            collection.Add(Additive(tools.CreateFolderAsync, "fenneria_create_folder", "Create folder"));
            collection.Add(Destructive(tools.RenameItemAsync, "fenneria_rename_item", "Rename item"));
            collection.Add(Destructive(tools.MoveItemAsync, "fenneria_move_item", "Move item"));
            collection.Add(Additive(tools.CopyItemAsync, "fenneria_copy_item", "Copy item"));
            collection.Add(Destructive(tools.RecycleItemAsync, "fenneria_recycle_item", "Recycle item"));
            collection.Add(Destructive(tools.UpdateItemMetadataAsync, "fenneria_update_item_metadata",
                "Update item metadata"));
            collection.Add(Destructive(tools.PushItemAsync, "fenneria_push_item", "Push item"));
            collection.Add(Additive(tools.SyncNowAsync, "fenneria_sync_now", "Sync now"));
        }

        return collection;
    }

    /// <summary>
    /// The four helpers differ only in their annotation flags. Each one sets the name and title and
    /// requests structured content, so the JSON payload built by ToolResults reaches clients.
    /// ReadOnly is the only helper that marks a tool as closed-world.
    /// </summary>
    private static McpServerTool ReadOnly(Delegate body, string name, string title) =>
        McpServerTool.Create(body, new McpServerToolCreateOptions
        {
            Name = name,
            Title = title,
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false,
            UseStructuredContent = true
        });

    /// <summary>Mutates install files; not destructive, retries add nothing.</summary>
    private static McpServerTool LocalEffect(Delegate body, string name, string title) =>
        McpServerTool.Create(body, new McpServerToolCreateOptions
        {
            Name = name,
            Title = title,
            ReadOnly = false,
            Destructive = false,
            Idempotent = true,
            OpenWorld = true,
            UseStructuredContent = true
        });

    /// <summary>A retry would create a second new entity.</summary>
    private static McpServerTool Additive(Delegate body, string name, string title) =>
        McpServerTool.Create(body, new McpServerToolCreateOptions
        {
            Name = name,
            Title = title,
            ReadOnly = false,
            Destructive = false,
            Idempotent = false,
            OpenWorld = true,
            UseStructuredContent = true
        });

    /// <summary>Overwrites or removes existing state.</summary>
    private static McpServerTool Destructive(Delegate body, string name, string title) =>
        McpServerTool.Create(body, new McpServerToolCreateOptions
        {
            Name = name,
            Title = title,
            ReadOnly = false,
            Destructive = true,
            Idempotent = false,
            OpenWorld = true,
            UseStructuredContent = true
        });
}
