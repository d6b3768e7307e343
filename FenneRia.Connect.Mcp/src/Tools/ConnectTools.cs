/*
 * Exposes FenneRia's SharePoint operations as agent tools: most methods take the tool's arguments,
 * build the request for one injected capability and pass invoke.RunAsync a delegate that calls it,
 * plus a function turning the response into one summary line, while a few check an argument
 * locally first. The capabilities cover name search over a local index, location and item lookups,
 * index jobs, item changes, the local exchange workspace, and sync definitions with content search
 * and conflicts. No mutable state is held, so each call stands alone. Order matters across calls:
 * ids come from listings or search, and a returned jobId is polled with the job tool.
 */
using System.ComponentModel;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using FenneRia.Connect.Common;
using FenneRia.Connect.Common.Catalog;
using FenneRia.Connect.Common.Items;
using FenneRia.Connect.Common.Indexing;
using FenneRia.Connect.Common.Mutations;
using FenneRia.Connect.Common.Search;
using FenneRia.Connect.Common.Sync;
using FenneRia.Connect.Common.Workspace;
using FenneRia.Connect.Mcp.Mapping;

namespace FenneRia.Connect.Mcp.Tools;

/// <summary>
/// Each tool is a thin mapping. It turns tool arguments into a capability request and hands invoke
/// a stable tool name, a risk class, the operation and a one-line summary builder. The tool-name
/// strings are also referenced inside other tools' descriptions, so renaming one means updating
/// those descriptions too.
/// </summary>
internal sealed class ConnectTools(
    ISearchCapability search,
    ICatalogCapability catalog,
    IItemCapability items,
    IIndexCapability index,
    IJobCapability jobs,
    IMutationCapability mutations,
    IWorkspaceCapability workspace,
    ISyncCapability syncs,
    ToolInvocation invoke)
{
    // Appended to the descriptions of the item-changing tools so an agent learns
    // how to take the safe path before acting.
    private const string DryRunNote =
        "Set dryRun to true first to see exactly what would happen without changing "
        + "anything. A dry run runs every check -- scope, existence, naming, name "
        + "collisions -- and reports the outcome, so a refusal in a dry run is a real refusal.";

    /// <summary>
    /// Name search goes to the search capability, and the Summarize line spells out skipped
    /// libraries, queued jobs, caps and paging, so a caller sees those limits without opening the
    /// rows. Limit and cursor are wrapped into a PageRequest exactly as given, so the 1 to 200
    /// range stated for limit is not applied at this layer and is left to the capability.
    /// </summary>
    [Description(
        "Search the local index of SharePoint content FenneRia maintains. "
        + "Fast, and does not call Microsoft 365. Results are FILTERED, NOT RANKED: "
        + "ordering is folders first then name, so narrow with filters rather than "
        + "expecting the best match first. The query matches item NAMES only, not "
        + "folder paths and not file contents. Returns a compact row per match; pass a "
        + "row's id to get_item for metadata, or to fenneria_materialize_item to get "
        + "the file itself onto disk so you can READ or EDIT it -- no other tool returns "
        + "file contents. To search INSIDE documents rather than by name, use "
        + "fenneria_search_content, which covers synced files only. "
        + "IMPORTANT: check targetsSearched against targetsInScope. A library that has "
        + "never been indexed is NOT searched and is listed in unindexedTargets, so zero "
        + "results does not by itself mean the content does not exist.")]
    internal Task<CallToolResult> SearchAsync(
        [Description("Text matched against item names, case-insensitively. Omit to match everything in scope.")]
        string? query = null,
        [Description("One of: all_indexed, sites, libraries. Defaults to all_indexed.")]
        string? scope = null,
        [Description("Site ids. Required when scope is 'sites'.")]
        string[]? siteIds = null,
        [Description("Drive ids. Required when scope is 'libraries'.")]
        string[]? driveIds = null,
        [Description("File extensions without the leading dot, for example ['docx','pdf']. Implies files only.")]
        string[]? fileTypes = null,
        [Description("Only items at least this many bytes.")]
        long? minSizeBytes = null,
        [Description("Only items at most this many bytes.")]
        long? maxSizeBytes = null,
        [Description("Only items modified at or after this UTC timestamp.")]
        DateTimeOffset? modifiedAfter = null,
        [Description("Only items modified at or before this UTC timestamp.")]
        DateTimeOffset? modifiedBefore = null,
        [Description("Matched against both the creator and the last modifier.")]
        string? owner = null,
        [Description("Substring matched against the parent folder path.")]
        string? pathContains = null,
        [Description("Include files. Defaults to true.")]
        bool includeFiles = true,
        [Description("Include folders. Defaults to true.")]
        bool includeFolders = true,
        [Description("Maximum rows to return, 1 to 200. Defaults to 50.")]
        int limit = 50,
        [Description("Continuation token from a previous search's nextCursor.")]
        string? cursor = null,
        [Description("Queue an index refresh for any in-scope library that has never been indexed, and return the job ids as indexJobs. The search still answers immediately from what is already indexed; poll the jobs with fenneria_get_job, then search again. Off by default because a scan can take minutes.")]
        bool refreshUnindexed = false,
        CancellationToken cancellationToken = default)
    {
        // Scope is validated before the request is built, so a bad value returns an error result
        // without reaching the search capability. The result is wrapped in a completed Task to
        // match the method's return type.
        if (!TryParseScope(scope, out var parsedScope))
        {
            // The refusal is built with ToolResults.Error and returned directly instead of going
            // through invoke, so a bad scope never has a tool name or risk class attached. The
            // message lists the same three words that TryParseScope accepts.
            return Task.FromResult(ToolResults.Error(new CapabilityError(
                CapabilityErrorCode.ValidationError,
                "scope must be one of: all_indexed, sites, libraries.")));
        }

        // Null id and type lists become empty arrays, so the request never carries null
        // collections. An empty FileTypes list means no extension filter.
        var request = new SearchRequest
        {
            Query = query,
            Scope = parsedScope,
            SiteIds = siteIds ?? [],
            DriveIds = driveIds ?? [],
            FileTypes = fileTypes ?? [],
            MinSizeBytes = minSizeBytes,
            MaxSizeBytes = maxSizeBytes,
            ModifiedAfter = modifiedAfter,
            ModifiedBefore = modifiedBefore,
            Owner = owner,
            PathContains = pathContains,
            IncludeFiles = includeFiles,
            IncludeFolders = includeFolders,
            Page = new PageRequest(limit, cursor),
            RefreshUnindexed = refreshUnindexed,
        };

        // The lambda closes over the request built above and uses the ct that invoke hands it, not
        // this method's cancellationToken, which goes to invoke as the last argument. The
        // capability is called only when invoke runs the delegate, and Summarize receives whatever
        // response that call produces.
        return invoke.RunAsync(
            "fenneria_search",
            RiskClass.ReadOnly,
            (context, ct) => search.SearchAsync(request, context, ct),
            Summarize,
            cancellationToken);
    }

    /// <summary>
    /// The site filter goes into ListLocationsRequest as given, so a null siteId is forwarded
    /// unchanged. The summary picks the suffix from the count: 1 gives "1 configured library.",
    /// while 0 or 4 give "0 configured libraries." and "4 configured libraries.".
    /// </summary>
    [Description(
        "List the SharePoint sites and document libraries FenneRia is configured for, with how current each local index is. "
        + "Call this first to discover the site and drive ids the other tools take.")]
    internal Task<CallToolResult> ListLocationsAsync(
        [Description("Restrict the listing to one site id. Omit to list every configured library.")]
        string? siteId = null,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_list_locations",
            RiskClass.ReadOnly,
            (context, ct) => catalog.ListLocationsAsync(new ListLocationsRequest(siteId), context, ct),
            response => $"{response.Locations.Count} configured librar{(response.Locations.Count == 1 ? "y" : "ies")}.",
            cancellationToken);

    /// <summary>
    /// All three identifier arguments go into GetItemRequest untouched, so choosing between the
    /// composite id and the driveId and itemId pair, and handling a request with neither, is left
    /// to the item capability. The summary names the item and its library and falls back to the raw
    /// drive id when LibraryName is null, so an item Plan.docx with no library name reads
    /// "Plan.docx in" followed by the drive id.
    /// </summary>
    [Description(
        "Get everything the local index knows about one item: name, size, path, timestamps and who last changed it. "
        + "METADATA ONLY -- to read or edit the file itself, pass the same id to fenneria_materialize_item. "
        + "Supply either the composite id from a search row, or a driveId and itemId pair. Does "
        + "not call Microsoft 365, so an item created since the last index refresh reports not found.")]
    internal Task<CallToolResult> GetItemAsync(
        [Description("Composite item id from a search row, in the form driveId|itemId.")]
        string? id = null,
        [Description("Graph drive id. Supply with itemId instead of id.")]
        string? driveId = null,
        [Description("Graph drive-item id. Supply with driveId instead of id.")]
        string? itemId = null,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_get_item",
            RiskClass.ReadOnly,
            (context, ct) => items.GetItemAsync(
                new GetItemRequest { Id = id, DriveId = driveId, ItemId = itemId }, context, ct),
            item => $"{item.Name} in {item.LibraryName ?? item.DriveId}.",
            cancellationToken);

    /// <summary>
    /// The description lists the exact rule, one of folderId or path. This layer passes both
    /// through unchecked, so the capability decides what happens when both or neither are given.
    /// </summary>
    [Description(
        "List the indexed children of a folder. Supply exactly one of folderId or path alongside driveId. "
        + "Paths are relative to the library root, so the library's own name is not part of the path. "
        + "Reads the local index only.")]
    internal Task<CallToolResult> ListFolderAsync(
        [Description("Graph drive id of the library.")]
        string driveId,
        [Description("Graph item id of the folder. Supply this or path, not both.")]
        string? folderId = null,
        [Description("Folder path RELATIVE TO THE LIBRARY ROOT, for example /Budgets/2026. Do not include the library name. Supply this or folderId, not both.")]
        string? path = null,
        [Description("Maximum rows to return, 1 to 200. Defaults to 100.")]
        int limit = 100,
        [Description("Continuation token from a previous call's nextCursor.")]
        string? cursor = null,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_list_folder",
            RiskClass.ReadOnly,
            (context, ct) => items.ListFolderAsync(
                new ListFolderRequest
                {
                    DriveId = driveId,
                    FolderId = folderId,
                    Path = path,
                    Page = new PageRequest(limit, cursor),
                },
                context,
                ct),
            response => $"{response.Items.Count} of {response.Page.TotalMatched} children.",
            cancellationToken);

    /// <summary>
    /// A null driveId is forwarded as is, so the index capability decides which libraries the
    /// report covers. The lambda only forwards to SummarizeIndex, which counts every status whose
    /// Health is not Fresh, so five libraries with two stale give "5 libraries, 2 not current.".
    /// </summary>
    [Description(
        "Report how current FenneRia's local index is for one library or all of them, including whether the last scan failed. Use this when a search returns coverage warnings, or before trusting a result for recently changed content.")]
    internal Task<CallToolResult> GetIndexStatusAsync(
        [Description("Restrict the report to one drive id. Omit to report every configured library.")]
        string? driveId = null,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_get_index_status",
            RiskClass.ReadOnly,
            (context, ct) => index.GetStatusAsync(new IndexStatusRequest(driveId), context, ct),
            response => SummarizeIndex(response),
            cancellationToken);

    /// <summary>
    /// A null driveIds becomes an empty array before the request is built, and the description
    /// presents that case as every configured library. onlyMissing passes straight through. The
    /// call is handed to invoke as Operational, and SummarizeRefresh separates new, reused and
    /// skipped libraries in its one line.
    /// </summary>
    [Description(
        "Queue an index refresh for one or more libraries and return the job ids. Returns immediately: scans run in the background and can take minutes. "
        + "Poll each job with fenneria_get_job until isTerminal is true, then search again. Asking twice is safe -- a library already being scanned reuses its existing job rather than starting a second.")]
    internal Task<CallToolResult> RefreshIndexAsync(
        [Description("Drive ids to refresh. Omit to refresh every configured library.")]
        string[]? driveIds = null,
        [Description("Only scan libraries that have never been indexed, skipping ones that already hold an index.")]
        bool onlyMissing = false,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_refresh_index",
            RiskClass.Operational,
            (context, ct) => index.RefreshAsync(
                new RefreshIndexRequest(driveIds ?? [], onlyMissing), context, ct),
            SummarizeRefresh,
            cancellationToken);

    /// <summary>
    /// Polls any background job by id; jobId is forwarded as given with no check for null or empty.
    /// This tool name is cited as the polling step by the refresh, search, copy, materialize, push,
    /// sync-pass and conflict descriptions and by the refresh and search summaries, so renaming it
    /// means editing all of those texts. SummarizeJob turns the returned detail into one line led
    /// by the state.
    /// </summary>
    [Description(
        "Check a background job started by fenneria_refresh_index or by a search that requested a refresh. "
        + "Poll until isTerminal is true; state is then completed, failed or cancelled.")]
    internal Task<CallToolResult> GetJobAsync(
        [Description("Job id returned by a refresh request.")]
        string jobId,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_get_job",
            RiskClass.ReadOnly,
            (context, ct) => jobs.GetJobAsync(new GetJobRequest(jobId), context, ct),
            SummarizeJob,
            cancellationToken);

    /// <summary>
    /// DryRunNote can be joined into this attribute text only because it is a const string;
    /// attribute arguments must be compile-time constants, so turning it into a static readonly
    /// field would stop every mutation description from compiling. The dryRun flag is copied into
    /// the request and changes neither the tool name nor the AdditiveWrite class, so invoke sees a
    /// dry run exactly like a real one. The summary is whatever text the mutation result carries.
    /// </summary>
    [Description(
        "Create a folder in a SharePoint library. Supply exactly one of parentFolderId or parentPath alongside driveId. "
        + "Paths are relative to the library root, so the library's own name is not part of the path. Fails rather than "
        + "overwriting if the name is already taken. " + DryRunNote)]
    internal Task<CallToolResult> CreateFolderAsync(
        [Description("Graph drive id of the library.")]
        string driveId,
        [Description("Name for the new folder.")]
        string name,
        [Description("Graph item id of the parent folder. Supply this or parentPath, not both.")]
        string? parentFolderId = null,
        [Description("Parent path RELATIVE TO THE LIBRARY ROOT, for example /Budgets. Supply this or parentFolderId, not both.")]
        string? parentPath = null,
        [Description("Report what would happen without creating anything.")]
        bool dryRun = false,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_create_folder",
            RiskClass.AdditiveWrite,
            (context, ct) => mutations.CreateFolderAsync(new CreateFolderRequest
            {
                DriveId = driveId,
                Name = name,
                ParentFolderId = parentFolderId,
                ParentPath = parentPath,
                DryRun = dryRun,
            }, context, ct),
            result => result.Summary,
            cancellationToken);

    /// <summary>
    /// Rename is handed to invoke as Destructive, and as with the other mutations that class stays
    /// fixed whatever dryRun says. newName is forwarded exactly as given; the description asks for
    /// the file extension, and nothing at this layer adds or checks one.
    /// </summary>
    [Description(
        "Rename an item in place; its folder does not change. Fails rather than overwriting if another item in the same "
        + "folder already has the new name. " + DryRunNote)]
    internal Task<CallToolResult> RenameItemAsync(
        [Description("Graph drive id of the library.")]
        string driveId,
        [Description("Graph drive-item id of the item to rename.")]
        string itemId,
        [Description("The new name, including the file extension for a file.")]
        string newName,
        [Description("Report what would happen without renaming anything.")]
        bool dryRun = false,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_rename_item",
            RiskClass.Destructive,
            (context, ct) => mutations.RenameItemAsync(new RenameItemRequest
            {
                DriveId = driveId,
                ItemId = itemId,
                NewName = newName,
                DryRun = dryRun,
            }, context, ct),
            result => result.Summary,
            cancellationToken);

    /// <summary>
    /// The request carries a single DriveId, so source and destination are always in the same
    /// library; no argument exists through which another library could be named. Exactly one of
    /// targetFolderId and targetPath is asked for in the description but not checked here, so both
    /// are forwarded and the mutation capability settles the case where both or neither are set.
    /// </summary>
    [Description(
        "Move an item to another folder in the SAME library. Supply exactly one of targetFolderId or targetPath. Moving "
        + "between libraries is not offered. Fails rather than overwriting if the destination already holds an item with "
        + "the same name. " + DryRunNote)]
    internal Task<CallToolResult> MoveItemAsync(
        [Description("Graph drive id of the library. The destination is in this same library.")]
        string driveId,
        [Description("Graph drive-item id of the item to move.")]
        string itemId,
        [Description("Graph item id of the destination folder. Supply this or targetPath, not both.")]
        string? targetFolderId = null,
        [Description("Destination path RELATIVE TO THE LIBRARY ROOT, for example /Archive/2025. Supply this or targetFolderId, not both.")]
        string? targetPath = null,
        [Description("Report what would happen without moving anything.")]
        bool dryRun = false,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_move_item",
            RiskClass.Destructive,
            (context, ct) => mutations.MoveItemAsync(new MoveItemRequest
            {
                DriveId = driveId,
                ItemId = itemId,
                TargetFolderId = targetFolderId,
                TargetPath = targetPath,
                DryRun = dryRun,
            }, context, ct),
            result => result.Summary,
            cancellationToken);

    /// <summary>
    /// Copy is classed AdditiveWrite, like folder creation, while move and rename are Destructive.
    /// newName stays null when omitted, which the parameter description defines as keeping the
    /// original's name. The response's Summary becomes the line; per the description the copy
    /// itself continues in the background and its jobId is polled with the job tool.
    /// </summary>
    [Description(
        "Copy an item to another folder in the SAME library. SharePoint performs a copy in the background, so this returns "
        + "a jobId to poll with fenneria_get_job rather than a finished item; a folder copy can take minutes. Fails rather than "
        + "overwriting if the destination already holds the name, so pass newName to copy alongside an existing file. "
        + DryRunNote)]
    internal Task<CallToolResult> CopyItemAsync(
        [Description("Graph drive id of the library. The destination is in this same library.")]
        string driveId,
        [Description("Graph drive-item id of the item to copy.")]
        string itemId,
        [Description("Graph item id of the destination folder. Supply this or targetPath, not both.")]
        string? targetFolderId = null,
        [Description("Destination path RELATIVE TO THE LIBRARY ROOT, for example /Archive. Supply this or targetFolderId, not both.")]
        string? targetPath = null,
        [Description("Name for the copy. Omit to keep the original's name.")]
        string? newName = null,
        [Description("Report what would happen without copying anything.")]
        bool dryRun = false,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_copy_item",
            RiskClass.AdditiveWrite,
            (context, ct) => mutations.CopyItemAsync(new CopyItemRequest
            {
                DriveId = driveId,
                ItemId = itemId,
                TargetFolderId = targetFolderId,
                TargetPath = targetPath,
                NewName = newName,
                DryRun = dryRun,
            }, context, ct),
            response => response.Summary,
            cancellationToken);

    /// <summary>
    /// Recycling is classed Destructive. Only the drive id, item id and dry-run flag travel in the
    /// request; the count of items a folder would take with it, promised for a dry run, comes from
    /// the capability's Summary, not from anything computed here.
    /// </summary>
    [Description(
        "Send an item to the site recycle bin, where a person can restore it. Recycling a FOLDER takes everything inside it. "
        + "Nothing in FenneRia deletes permanently or empties a recycle bin. " + DryRunNote)]
    internal Task<CallToolResult> RecycleItemAsync(
        [Description("Graph drive id of the library.")]
        string driveId,
        [Description("Graph drive-item id of the item to recycle.")]
        string itemId,
        [Description("Report what would happen, including how many items a folder would take with it, without recycling anything.")]
        bool dryRun = false,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_recycle_item",
            RiskClass.Destructive,
            (context, ct) => mutations.RecycleItemAsync(new RecycleItemRequest
            {
                DriveId = driveId,
                ItemId = itemId,
                DryRun = dryRun,
            }, context, ct),
            result => result.Summary,
            cancellationToken);

    /// <summary>
    /// The fields dictionary is forwarded as the same reference with no check for null, empty or
    /// unknown keys, and every value is a string at this layer, so any conversion to a column's
    /// type happens in the mutation capability. Classed Destructive; a named column's earlier value
    /// is overwritten.
    /// </summary>
    [Description(
        "Set SharePoint column values on one item. Columns you do not name are left alone, but a column you DO name is overwritten. "
        + "Use fenneria_get_item and the library's columns to confirm internal names first -- these are internal names, not display labels. "
        + DryRunNote)]
    internal Task<CallToolResult> UpdateItemMetadataAsync(
        [Description("Graph drive id of the library.")]
        string driveId,
        [Description("Graph drive-item id of the item to update.")]
        string itemId,
        [Description("Column INTERNAL names to values, for example {\"Status\":\"Approved\"}.")]
        IReadOnlyDictionary<string, string> fields,
        [Description("Report what would happen without changing anything.")]
        bool dryRun = false,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_update_item_metadata",
            RiskClass.Destructive,
            (context, ct) => mutations.UpdateItemMetadataAsync(new UpdateItemMetadataRequest
            {
                DriveId = driveId,
                ItemId = itemId,
                Fields = fields,
                DryRun = dryRun,
            }, context, ct),
            result => result.Summary,
            cancellationToken);

    /// <summary>
    /// The only tool here with no request object: the workspace capability receives just the
    /// context and token. The summary counts the files in the returned info, so an empty workspace
    /// reads "Workspace" then its root then "holds 0 file(s).", and that root is the absolute path
    /// the description tells the agent to use with its own file tools.
    /// </summary>
    [Description(
        "Report the local folder FenneRia uses to exchange file CONTENT with you, and list what is currently in it. "
        + "This is the ONLY local folder FenneRia will read from or write to. Use the absolute root it returns to read and "
        + "edit files with your own tools; use the workspace-relative paths it lists when calling FenneRia.")]
    internal Task<CallToolResult> GetWorkspaceAsync(CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_get_workspace",
            RiskClass.ReadOnly,
            (context, ct) => workspace.GetWorkspaceAsync(context, ct),
            info => $"Workspace {info.Root} holds {info.Files.Count} file(s).",
            cancellationToken);

    /// <summary>
    /// Materializing only starts a download job. The returned LocalPath does not yet exist on disk
    /// when the summary is produced.
    /// </summary>
    [Description(
        "Download one FILE's content into the local workspace so you can open and edit it with your own tools. "
        + "The other tools return metadata only; this is the one that gets you bytes. Returns immediately with a jobId and "
        + "the localPath the file WILL occupy -- the file is not on disk until fenneria_get_job reports the job terminal. "
        + "Folders are not supported; materialize their files individually. Send changes back with fenneria_push_item.")]
    internal Task<CallToolResult> MaterializeItemAsync(
        [Description("Composite item id from a search row, in the form driveId|itemId. Supply this or the driveId/itemId pair.")]
        string? id = null,
        [Description("Graph drive id. Supply with itemId instead of id.")]
        string? driveId = null,
        [Description("Graph drive-item id. Supply with driveId instead of id.")]
        string? itemId = null,
        [Description("Destination path RELATIVE TO THE WORKSPACE, for example reports/Budget.xlsx. Omit to use the item's own name at the workspace root. Absolute paths are refused.")]
        string? path = null,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_materialize_item",
            RiskClass.Operational,
            (context, ct) => workspace.MaterializeAsync(
                new MaterializeRequest { Id = id, DriveId = driveId, ItemId = itemId, Path = path }, context, ct),
            response => $"Downloading to {response.LocalPath}; poll job {response.JobId} until it is terminal.",
            cancellationToken);

    /// <summary>
    /// This is Destructive, not additive, because a same-named file at the destination is replaced.
    /// </summary>
    [Description(
        "Upload a file FROM the local workspace into a SharePoint library. If the destination folder already holds a file with the "
        + "same name, this REPLACES it -- which is what makes a download, edit and push round trip keep the original item's identity, "
        + "sharing and version history. Supply exactly one of targetFolderId or targetPath. Returns a jobId to poll with "
        + "fenneria_get_job. " + DryRunNote)]
    internal Task<CallToolResult> PushItemAsync(
        [Description("Graph drive id of the destination library.")]
        string driveId,
        [Description("Path of the file to upload, RELATIVE TO THE WORKSPACE. Absolute paths are refused.")]
        string path,
        [Description("Graph item id of the destination folder. Supply this or targetPath, not both.")]
        string? targetFolderId = null,
        [Description("Destination folder path RELATIVE TO THE LIBRARY ROOT, for example /Budgets. Supply this or targetFolderId, not both.")]
        string? targetPath = null,
        [Description("Report what would happen, including whether an existing file would be replaced, without uploading.")]
        bool dryRun = false,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_push_item",
            RiskClass.Destructive,
            (context, ct) => workspace.PushAsync(new PushRequest
            {
                DriveId = driveId,
                Path = path,
                TargetFolderId = targetFolderId,
                TargetPath = targetPath,
                DryRun = dryRun,
            }, context, ct),
            response => response.Summary,
            cancellationToken);

    /// <summary>
    /// Content search goes to the sync capability, not the name-search capability, so it sees only
    /// synced files. query is required and limit is forwarded unchecked, leaving the 1 to 200 range
    /// to the capability. The summary appends Coverage verbatim after the count, so two matches
    /// read "2 match(es). " followed by the coverage text.
    /// </summary>
    [Description(
        "Search INSIDE documents, rather than by name. Covers files synced to this machine: FenneRia asks whatever already indexed them, "
        + "so results depend on what is synced and on the machine's own index being current. The response's 'coverage' says exactly what "
        + "was searched -- READ IT before concluding something does not exist, because an empty result usually means 'not in what you have "
        + "synced'. To search by NAME across everything indexed, use fenneria_search instead. To make more content searchable, create a "
        + "sync with fenneria_create_sync.")]
    internal Task<CallToolResult> SearchContentAsync(
        [Description("Text to find inside documents, matched case-insensitively.")]
        string query,
        [Description("Restrict to one sync definition. Omit to search every synced folder.")]
        string? syncId = null,
        [Description("Maximum matches to return, 1 to 200. Defaults to 25.")]
        int limit = 25,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_search_content",
            RiskClass.ReadOnly,
            (context, ct) => syncs.SearchContentAsync(
                new SearchContentRequest { Query = query, SyncId = syncId, Limit = limit }, context, ct),
            response => $"{response.Matches.Count} match(es). {response.Coverage}",
            cancellationToken);

    /// <summary>
    /// Lists sync definitions with no filter argument. The summary reports only their count, as in
    /// "3 sync definition(s).", leaving each definition's coverage, last run and item counts to the
    /// response itself.
    /// </summary>
    [Description(
        "List the folders being kept in step with SharePoint, what each covers, when it last ran, and how many items are synced, "
        + "conflicted or failed. Call this before content search to know what that search can actually see.")]
    internal Task<CallToolResult> ListSyncsAsync(CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_list_syncs",
            RiskClass.ReadOnly,
            (context, ct) => syncs.ListSyncsAsync(context, ct),
            response => $"{response.Syncs.Count} sync definition(s).",
            cancellationToken);

    /// <summary>
    /// Any direction other than "both", including null, creates a download-only sync.
    /// </summary>
    [Description(
        "Keep a local folder in step with a library, or with ONE FOLDER of it. Supply at most one of scopeFolderId or scopePath; omit both to "
        + "sync the whole library. Creating a definition transfers nothing -- call fenneria_sync_now, or set intervalMinutes to have FenneRia "
        + "run it on its own. Syncing is what makes content search possible for these files.")]
    internal Task<CallToolResult> CreateSyncAsync(
        [Description("Graph drive id of the library.")]
        string driveId,
        [Description("Local folder RELATIVE TO THE WORKSPACE, for example budgets. Absolute paths are refused.")]
        string localPath,
        [Description("Graph item id of the folder to sync. Supply this or scopePath, or neither for the whole library.")]
        string? scopeFolderId = null,
        [Description("Library-relative folder path to sync, for example /Budgets/2026. Supply this or scopeFolderId, or neither for the whole library.")]
        string? scopePath = null,
        [Description("Set to 'both' to upload local changes as well as download remote ones. Defaults to 'down', which never uploads.")]
        string? direction = null,
        [Description("Minutes between automatic passes. Omit or zero to sync only when asked.")]
        int intervalMinutes = 0,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_create_sync",
            RiskClass.Operational,
            (context, ct) => syncs.CreateSyncAsync(new CreateSyncRequest
            {
                DriveId = driveId,
                LocalPath = localPath,
                ScopeFolderId = scopeFolderId,
                ScopePath = scopePath,
                Direction = string.Equals(direction, "both", StringComparison.OrdinalIgnoreCase)
                    ? SyncDirectionChoice.Both : SyncDirectionChoice.Down,
                IntervalMinutes = intervalMinutes,
            }, context, ct),
            summary => $"Syncing {(summary.ScopePath.Length > 0 ? summary.ScopePath : summary.LibraryName ?? summary.DriveId)} "
                + $"to {summary.LocalPath}.",
            cancellationToken);

    /// <summary>
    /// Starting a pass writes into the workspace and can upload on a bidirectional definition, so
    /// it is classed AdditiveWrite rather than ReadOnly.
    /// </summary>
    [Description(
        "Run one sync pass now and return a jobId to poll with fenneria_get_job. Downloads remote changes, uploads local ones when the "
        + "definition is bidirectional, and removes local copies of files deleted in SharePoint. A file changed on BOTH sides is left untouched "
        + "and reported as a conflict -- see fenneria_get_sync_conflicts. Deleting a local file never recycles anything in SharePoint; the "
        + "next pass simply downloads it again.")]
    internal Task<CallToolResult> SyncNowAsync(
        [Description("Sync id from fenneria_list_syncs or fenneria_create_sync.")]
        string syncId,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_sync_now",
            RiskClass.AdditiveWrite,
            (context, ct) => syncs.StartSyncAsync(syncId, context, ct),
            response => response.Summary,
            cancellationToken);

    /// <summary>
    /// A read-only listing of one sync's conflicts; nothing is settled by this call. The summary
    /// gives the count, for example "2 conflict(s) awaiting a decision.", and the item ids in the
    /// response are the ones the resolve tool expects exactly as reported.
    /// </summary>
    [Description(
        "List the items a sync could not resolve because BOTH the local and the SharePoint copy changed since they last agreed. "
        + "Nothing has been overwritten. Settle one with fenneria_resolve_sync_conflict, which decides the winner and runs a "
        + "pass to carry it out. Read both copies first if you can: the losing version is overwritten.")]
    internal Task<CallToolResult> GetSyncConflictsAsync(
        [Description("Sync id from fenneria_list_syncs.")]
        string syncId,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_get_sync_conflicts",
            RiskClass.ReadOnly,
            (context, ct) => syncs.GetConflictsAsync(syncId, context, ct),
            response => $"{response.Conflicts.Count} conflict(s) awaiting a decision.",
            cancellationToken);

    /// <summary>
    /// The resolution word is checked before anything else because it chooses both the enum sent to
    /// the sync capability and the risk class handed to invoke; a value that maps to neither has no
    /// class, so it is refused here instead of being forwarded.
    /// </summary>
    [Description(
        "Settle one conflicted item by choosing which copy wins, then run a pass to carry it out. "
        + "'keepLocal' sends this machine's copy up and OVERWRITES the SharePoint version, which has itself changed -- read both before choosing. "
        + "'keepRemote' brings the SharePoint copy down over the local file. Only the named item is settled; other conflicts are left alone. "
        + "Returns a jobId to poll with fenneria_get_job.")]
    internal Task<CallToolResult> ResolveSyncConflictAsync(
        [Description("Sync id from fenneria_list_syncs.")]
        string syncId,
        [Description("Conflicted item id, exactly as fenneria_get_sync_conflicts reports it.")]
        string itemId,
        [Description("Which copy survives: 'keepLocal' or 'keepRemote'.")]
        string resolution,
        [Description("Report which copy would be overwritten, without settling anything.")]
        bool dryRun = false,
        CancellationToken cancellationToken = default)
    {
        // Only "keepLocal", in any letter case, selects the local copy, and only "keepRemote" the
        // remote one. Every other value is refused, including null, an empty string or a misspelling.
        var keepLocal = string.Equals(resolution, "keepLocal", StringComparison.OrdinalIgnoreCase);
        // keepLocal is computed once and used three times: for this test, for the risk class and
        // for the enum. "KEEPREMOTE" leaves keepLocal false but passes this test, so it runs as
        // Operational with KeepRemote; "keep_local" fails both comparisons and is refused.
        if (!keepLocal && !string.Equals(resolution, "keepRemote", StringComparison.OrdinalIgnoreCase))
        {
            // Like the scope refusal in search, this result is returned directly in a completed
            // Task, so a bad resolution reaches neither invoke nor the sync capability and no risk
            // class is attached to it.
            return Task.FromResult(ToolResults.Error(new CapabilityError(
                CapabilityErrorCode.ValidationError,
                "resolution must be one of: keepLocal, keepRemote.")));
        }
        // The risk class follows the choice. keepLocal overwrites the SharePoint version, so it is
        // Destructive. keepRemote only replaces the local file, so it is Operational.
        return invoke.RunAsync(
            "fenneria_resolve_sync_conflict",
            keepLocal ? RiskClass.Destructive : RiskClass.Operational,
            (context, ct) => syncs.ResolveConflictAsync(new ResolveConflictRequest
            {
                SyncId = syncId,
                ItemId = itemId,
                Resolution = keepLocal ? ConflictResolution.KeepLocal : ConflictResolution.KeepRemote,
                DryRun = dryRun,
            }, context, ct),
            response => response.Summary,
            cancellationToken);
    }

    /// <summary>
    /// Every update field is nullable so that leaving one out can be passed on as unchanged;
    /// enabled and intervalMinutes go through as given and only direction is translated here. The
    /// summary is built from the returned definition, so it shows values the call left alone too:
    /// enabled, no scope path, library Docs and interval 15 read "Syncing Docs every 15
    /// minute(s).", while paused with interval 0 and path /Budgets reads "Paused /Budgets, on
    /// request only.".
    /// </summary>
    [Description(
        "Change a sync definition's schedule or direction. Moves no content by itself. Leave a field out to keep it as it is. "
        + "Pause automatic passes with enabled=false -- the definition stays, and fenneria_sync_now still works on it. "
        + "Widening direction to 'both' starts uploading local changes from the next pass onward, so it needs write access.")]
    internal Task<CallToolResult> UpdateSyncAsync(
        [Description("Sync id from fenneria_list_syncs.")]
        string syncId,
        [Description("Whether automatic passes run. Omit to leave unchanged.")]
        bool? enabled = null,
        [Description("Minutes between automatic passes; 0 means only when asked. Omit to leave unchanged.")]
        int? intervalMinutes = null,
        [Description("'down' or 'both'. Omit to leave unchanged.")]
        string? direction = null,
        CancellationToken cancellationToken = default)
    {
        // Null means the direction is left unchanged, so it stays null rather than defaulting. Any
        // non-null value other than "both" (case-insensitive) becomes Down, so "up" or a typo
        // narrows the sync to Down.
        var choice = direction is null ? (SyncDirectionChoice?)null
            : string.Equals(direction, "both", StringComparison.OrdinalIgnoreCase) ? SyncDirectionChoice.Both : SyncDirectionChoice.Down;

        // The call is raised to AdditiveWrite only when the update sets Both, because uploads
        // begin on the next pass. Leaving the direction unchanged or setting Down stays
        // Operational, even when the definition is already bidirectional.
        return invoke.RunAsync(
            "fenneria_update_sync",
            choice == SyncDirectionChoice.Both ? RiskClass.AdditiveWrite : RiskClass.Operational,
            (context, ct) => syncs.UpdateSyncAsync(new UpdateSyncRequest
            {
                SyncId = syncId,
                Enabled = enabled,
                IntervalMinutes = intervalMinutes,
                Direction = choice,
            }, context, ct),
            summary =>
                $"{(summary.Enabled ? "Syncing" : "Paused")} "
                + $"{(summary.ScopePath.Length > 0 ? summary.ScopePath : summary.LibraryName ?? summary.DriveId)}"
                + (summary.IntervalMinutes > 0 ? $" every {summary.IntervalMinutes} minute(s)" : ", on request only") + ".",
            cancellationToken);
    }

    /// <summary>
    /// Classed Operational; per the description it removes only the sync arrangement and leaves
    /// downloaded files and SharePoint content in place. Only the sync id is sent, and the
    /// capability's Summary becomes the line.
    /// </summary>
    [Description(
        "Stop syncing a folder and forget what was tracked. Files already downloaded stay on disk and nothing in SharePoint is touched -- "
        + "this removes the ARRANGEMENT, not the content. To pause instead of forgetting, use fenneria_update_sync with enabled=false.")]
    internal Task<CallToolResult> DeleteSyncAsync(
        [Description("Sync id from fenneria_list_syncs.")]
        string syncId,
        CancellationToken cancellationToken = default) =>
        invoke.RunAsync(
            "fenneria_delete_sync",
            RiskClass.Operational,
            (context, ct) => syncs.DeleteSyncAsync(syncId, context, ct),
            response => response.Summary,
            cancellationToken);

    /// <summary>
    /// Separate from the search summary because the answers differ: a search carries
    /// rows after its preamble, whereas a queued refresh is all there is to say, and
    /// "0 matches" would read as though nothing found was wrong.
    /// </summary>
    private static string SummarizeRefresh(RefreshIndexResponse response)
    {
        // With no jobs there are two different answers. Libraries skipped because they already
        // hold an index get a "nothing to do" message. Otherwise nothing was queued at all, for
        // example when driveIds matched no configured library.
        if (response.Jobs.Count == 0)
        {
            // The count picks the grammar: 1 gives "1 library is already indexed", 3 gives "3
            // libraries are already indexed".
            return response.SkippedAlreadyIndexed > 0
                ? $"Nothing to do; {response.SkippedAlreadyIndexed} librar{(response.SkippedAlreadyIndexed == 1 ? "y is" : "ies are")} already indexed."
                : "No index jobs were queued.";
        }

        // Reused jobs are a subset of Jobs, not extra. Four jobs with one reused read "4 index
        // jobs running; 1 already in progress; poll with fenneria_get_job."
        var reused = response.Jobs.Count(job => job.AlreadyRunning);
        // The first clause counts every returned job, reused ones included, and picks "job" or
        // "jobs" from that count. This path is only reached with at least one job, so "0 index
        // jobs running" cannot appear.
        var clauses = new List<string>
        {
            $"{response.Jobs.Count} index job{(response.Jobs.Count == 1 ? "" : "s")} running",
        };

        // Reused jobs are mentioned only when some exist, so a refresh where all four jobs are new
        // reads "4 index jobs running; poll with fenneria_get_job.".
        if (reused > 0)
        {
            // This clause tells how many of the running jobs carried AlreadyRunning, which matches
            // the description's promise that asking twice reuses a job rather than starting a
            // second.
            clauses.Add($"{reused} already in progress");
        }

        // Skipped libraries can accompany running jobs, giving for example "2 index jobs running;
        // 3 already indexed and skipped; poll with fenneria_get_job.".
        if (response.SkippedAlreadyIndexed > 0)
        {
            clauses.Add($"{response.SkippedAlreadyIndexed} already indexed and skipped");
        }

        // The polling hint is always last, because jobs exist on this path and the caller needs
        // the next step.
        clauses.Add("poll with fenneria_get_job");
        // Clauses are joined with "; " and the line gets a single closing full stop, so no clause
        // text may end in its own punctuation.
        return string.Join("; ", clauses) + ".";
    }

    /// <summary>
    /// Leads with the state because that is the whole story for a polling caller;
    /// progress is only reported for paused and running jobs.
    /// </summary>
    private static string SummarizeJob(JobStatusDetail job)
    {
        // An empty or null library name drops the "for" clause entirely, so the text reads "Index
        // job completed" and not "Index job for  completed".
        var library = string.IsNullOrEmpty(job.LibraryName) ? string.Empty : " for " + job.LibraryName;

        // Completed reports the indexed count, or "an unknown number of" when ItemsIndexed is
        // null. Failed falls back to "no detail recorded" when Error is null.
        return job.State switch
        {
            JobState.Completed => $"Index job{library} completed; {job.ItemsIndexed?.ToString() ?? "an unknown number of"} items indexed.",
            JobState.Failed => $"Index job{library} failed: {job.Error ?? "no detail recorded"}.",
            JobState.Cancelled => $"Index job{library} was cancelled.",
            JobState.Paused => $"Index job{library} is paused at {job.PercentComplete}%.",
            JobState.InProgress => $"Index job{library} is running at {job.PercentComplete}%: {job.Message ?? "in progress"}.",
            _ => $"Index job{library} is queued.",
        };
    }

    /// <summary>
    /// Builds the one-line text for fenneria_search from the response's paging, coverage and
    /// refresh fields. The clause order is fixed: match count, unindexed libraries, job or refresh
    /// hint, result cap, partial reason, stale indexes, then paging.
    /// </summary>
    private static string Summarize(SearchResponse response)
    {
        // The match count always leads, for example "50 of 312 matches". Every further clause is
        // optional and joined with "; ".
        var clauses = new List<string>
        {
            $"{response.Page.Returned} of {response.Page.TotalMatched} matches",
        };

        // Unindexed libraries are called out because zero results from them mean "not looked at",
        // not "absent". For example, "searched 2 of 3 libraries -- 1 has never been indexed and
        // was NOT searched".
        if (response.UnindexedTargets.Count > 0)
        {
            // Both library counts are printed as the response reports them, and only the unindexed
            // count drives the has or have and was or were choice, so two unindexed libraries give
            // "searched 1 of 3 libraries -- 2 have never been indexed and were NOT searched".
            clauses.Add(
                $"searched {response.TargetsSearched} of {response.TargetsInScope} libraries -- "
                + $"{response.UnindexedTargets.Count} ha{(response.UnindexedTargets.Count == 1 ? "s" : "ve")} "
                + $"never been indexed and w{(response.UnindexedTargets.Count == 1 ? "as" : "ere")} NOT searched");
        }

        // Queued jobs and the refreshUnindexed hint are mutually exclusive. When this search
        // already queued jobs, suggesting a refresh would be redundant.
        if (response.IndexJobs.Count > 0)
        {
            // Two queued jobs read "2 index jobs queued, poll with fenneria_get_job then search
            // again", naming the same polling tool as the refresh summary.
            clauses.Add(
                $"{response.IndexJobs.Count} index job{(response.IndexJobs.Count == 1 ? "" : "s")} "
                + "queued, poll with fenneria_get_job then search again");
        }
        else if (response.UnindexedTargets.Count > 0)
        {
            // Reached only when nothing was queued yet some libraries are unindexed, which is what
            // happens with refreshUnindexed left at its default of false. The hint names the
            // SearchAsync parameter, so renaming that parameter means updating this text.
            clauses.Add("re-run with refreshUnindexed=true to index them");
        }

        if (response.ResultCapReached)
        {
            // The cap clause does not depend on paging, so it can appear together with "more
            // available via nextCursor" in the same line.
            clauses.Add("result cap reached, narrow the query");
        }

        // PartialReason is appended as it stands, so it should already read as a short phrase.
        if (response.IsPartial)
        {
            // With a null PartialReason the concatenation still succeeds and the clause ends right
            // after "partial: ".
            clauses.Add("partial: " + response.PartialReason);
        }

        if (response.CoverageWarnings.Count > 0)
        {
            // One stale library reads "1 library has a stale index" and two read "2 libraries have
            // a stale index"; only the count is given, and fenneria_get_index_status is the tool
            // that reports each library's state.
            clauses.Add(
                $"{response.CoverageWarnings.Count} librar{(response.CoverageWarnings.Count == 1 ? "y has" : "ies have")} a stale index");
        }

        // A null NextCursor means this is the last page. Any other value, including an empty
        // string, is reported as more available.
        if (response.Page.NextCursor is not null)
        {
            // This clause tells the caller to pass nextCursor back as the cursor argument to fetch
            // the next page.
            clauses.Add("more available via nextCursor");
        }

        // A page of 20 out of 75 with more pending and nothing else to report reads "20 of 75
        // matches; more available via nextCursor.".
        return string.Join("; ", clauses) + ".";
    }

    /// <summary>
    /// Builds the index-status line from the per-library statuses. With no statuses at all the
    /// count is zero and the first branch gives "0 libraries, all indexes current."; with three
    /// statuses of which one is not Fresh it gives "3 libraries, 1 not current.".
    /// </summary>
    private static string SummarizeIndex(IndexStatusResponse response)
    {
        // Every health value other than Fresh counts as not current, so a new IndexHealth state is
        // counted as degraded automatically.
        var degraded = response.Statuses.Count(status => status.Health != IndexHealth.Fresh);

        // Only the all-current branch varies the plural. The degraded branch always says
        // "libraries", which is accurate whenever at least one is degraded and more than one is
        // listed.
        return degraded == 0
            ? $"{response.Statuses.Count} librar{(response.Statuses.Count == 1 ? "y" : "ies")}, all indexes current."
            : $"{response.Statuses.Count} libraries, {degraded} not current.";
    }

    /// <summary>
    /// Used by SearchAsync to decide between building a request and refusing. The accepted words
    /// appear twice, in the mapping and in the final test, and the value is trimmed and lowered
    /// separately for each, so a new scope word added to only one place is either refused or
    /// silently mapped to AllIndexed. For example "Libraries" maps to Libraries and returns true,
    /// while "library" maps to AllIndexed and returns false.
    /// </summary>
    private static bool TryParseScope(string? value, out SearchScope scope)
    {
        // Case and surrounding spaces are ignored, so " Sites " parses as Sites. An unrecognised
        // value still assigns AllIndexed, because an out parameter must always be set. The return
        // value below is what tells the caller to refuse it.
        scope = value?.Trim().ToLowerInvariant() switch
        {
            null or "" or "all_indexed" => SearchScope.AllIndexed,
            "sites" => SearchScope.Sites,
            "libraries" => SearchScope.Libraries,
            _ => SearchScope.AllIndexed,
        };

        // This check is separate from the mapping above, because the mapping cannot tell a valid
        // "all_indexed" from an unknown word: both yield AllIndexed. Null, empty and
        // whitespace-only input count as valid and mean AllIndexed.
        return value is null
            || value.Trim().ToLowerInvariant() is "" or "all_indexed" or "sites" or "libraries";
    }
}
