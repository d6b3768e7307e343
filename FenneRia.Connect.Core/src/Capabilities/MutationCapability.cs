/*
 * Takes write requests against a document library (create a folder, rename, move, recycle, copy,
 * update metadata) and runs each through one pipeline: a policy gate, checks against the local
 * drive index and a live name lookup on the drive, an optional dry-run preview, then the write, an
 * in-place index patch and a log entry carrying the correlation id and client name. The index is
 * read before each write and patched after it, so the order of those steps matters. Copy differs:
 * it queues a background job and returns the job id instead of writing directly. Rejections come
 * back as failed CapabilityResult values with an error code, not as exceptions.
 */
using FenneRia.Connect.Common;
using FenneRia.Connect.Common.Mutations;
using FenneRia.Connect.Core.Policy;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;

namespace FenneRia.Connect.Core.Capabilities;

/// <summary>
/// The mutation capability: create a folder, rename an item, move an item. One instance,
/// shared, stateless; <see cref="CapabilityContext"/> carries the caller identity
/// every time.
/// </summary>
/// <remarks>
/// Every method fail-closes. Policy is checked first, then the request is validated against
/// the index, then the write is made. A dry run stops after validation and reports what would
/// happen. The index is patched in place after a real write, so a caller that reads back right
/// away sees the file system it just changed rather than the old one. A folder move is refused
/// rather than left half reconciled.
/// </remarks>
public sealed class MutationCapability : IMutationCapability
{
  /// <summary>
  /// Upper bound enforced by UpdateItemMetadataAsync: 64 fields are accepted, 65 are refused before
  /// the item is even looked up.
  /// </summary>
  private const int MaxFieldsPerRequest = 64;

  /// <summary>
  /// Read to resolve ids, folder paths and subtrees, and patched after each direct write so it
  /// matches the drive without a full refresh.
  /// </summary>
  private readonly IDriveIndexRepository _index;
  /// <summary>
  /// Used for the live sibling-name checks and for create, rename, move and delete; also handed to
  /// each copy job.
  /// </summary>
  private readonly IGraphDriveService _drive;
  /// <summary>
  /// Used only for metadata field updates.
  /// </summary>
  private readonly IGraphWriteService _writes;
  /// <summary>
  /// Queues copy jobs; nothing else here goes through it.
  /// </summary>
  private readonly IJobService _jobs;
  private readonly ICapabilityPolicy _policy;
  private readonly ILogger<MutationCapability> _logger;

  /// <summary>Creates the mutation capability over the index, the drive service, and the gate.</summary>
  public MutationCapability(
    IDriveIndexRepository index,
    IGraphDriveService drive,
    IGraphWriteService writes,
    IJobService jobs,
    ICapabilityPolicy policy,
    ILogger<MutationCapability> logger)
  {
    _index = index;
    _drive = drive;
    _writes = writes;
    _jobs = jobs;
    _policy = policy;
    _logger = logger;
  }

  /// <inheritdoc />
  public async Task<CapabilityResult<MutationResult>> CreateFolderAsync(
    CreateFolderRequest request, CapabilityContext context, CancellationToken cancellationToken)
  {
    // Creating a folder is gated as a ManagedWrite, whereas rename, move, recycle and metadata
    // updates are gated as DestructiveWrite.
    var denied = Gate(RiskClass.ManagedWrite, request.DriveId, context);

    if (denied is not null)
      return Fail(denied);

    // Describe returns null for an acceptable name; any message it returns is passed back as a
    // Conflict.
    var nameProblem = ItemNameRules.Describe(request.Name);

    if (nameProblem is not null)
      return Fail(CapabilityErrorCode.Conflict, nameProblem);

    // The parent may be given by id or by path, and on success a "root" alias has already been
    // replaced with the stored root id.
    if (!TryResolveTargetFolder(request.DriveId, request.ParentFolderId, request.ParentPath, out var parentId, out var error))
      return Fail(error!);

    // The clash check asks the drive, not the index, so an item added since the last index refresh
    // still counts as a conflict.
    if (await _drive.GetChildItemByNameAsync(request.DriveId, parentId!, request.Name, cancellationToken)
          .ConfigureAwait(false) is not null)
    {
      return Fail(
        CapabilityErrorCode.NameConflict,
        $"\"{request.Name}\" already exists in that folder.",
        "Choose a different name, or use the existing item.");
    }

    // The dry run comes after every check, so a preview fails for the same reasons a real call
    // would, but nothing is written.
    if (request.DryRun)
      return Preview("create_folder", $"Would create the folder \"{request.Name}\".");

    var (createdId, createdName) = await _drive
      .CreateChildItemAsync(request.DriveId, parentId!, new DriveItem { Name = request.Name, Folder = new Folder() }, cancellationToken)
      .ConfigureAwait(false);

    // Without an id there is nothing to index or reference, so the call fails and the index is
    // left untouched.
    if (string.IsNullOrEmpty(createdId))
      return Fail(CapabilityErrorCode.Unknown, "SharePoint accepted the request but returned no item.");

    // The new folder row is inserted directly. Its ParentPath comes from the index's path for the
    // parent, or an empty string when that cannot be resolved. Both timestamps use the local UTC
    // clock, not times reported by the drive.
    _index.InsertItems(
      request.DriveId,
      new[]
      {
        new DriveItemInfo
        {
          Id = createdId,
          Name = createdName ?? request.Name,
          IsFolder = true,
          DriveId = request.DriveId,
          ParentId = parentId!,
          ParentPath = _index.ResolveFolderPath(request.DriveId, parentId!) ?? string.Empty,
          CreatedDateTime = DateTime.UtcNow,
          LastModified = DateTime.UtcNow
        }
      });

    _logger.LogInformation(
      "Connect created a folder {CorrelationId} {ClientName}", context.CorrelationId, context.ClientName);

    // The ItemRef lets the caller address the new folder straight away.
    return Applied("create_folder", $"Created the folder \"{createdName ?? request.Name}\".",
      new ItemRef(request.DriveId, createdId));
  }

  /// <inheritdoc />
  public async Task<CapabilityResult<MutationResult>> RenameItemAsync(
    RenameItemRequest request, CapabilityContext context, CancellationToken cancellationToken)
  {
    var denied = Gate(RiskClass.DestructiveWrite, request.DriveId, context);

    if (denied is not null)
      return Fail(denied);

    var nameProblem = ItemNameRules.Describe(request.NewName);

    if (nameProblem is not null)
      return Fail(CapabilityErrorCode.Conflict, nameProblem);

    if (!TryResolveItem(request.DriveId, request.ItemId, out var row, out var error))
      return Fail(error!);

    // The comparison is ordinal, so a case-only change such as "report" to "Report" passes this
    // check.
    if (string.Equals(row!.Name, request.NewName, StringComparison.Ordinal))
      return Fail(CapabilityErrorCode.Conflict, "The item already has that name.");

    // An item with no parent id skips the sibling-name check entirely.
    if (!string.IsNullOrEmpty(row.ParentId)
        && await _drive.GetChildItemByNameAsync(request.DriveId, row.ParentId!, request.NewName, cancellationToken).ConfigureAwait(false) is not null)
    {
      return Fail(
        CapabilityErrorCode.NameConflict,
        $"\"{request.NewName}\" already exists in that folder.",
        "Choose a different name.");
    }

    if (request.DryRun)
      return Preview("rename_item", $"Would rename \"{row.Name}\" to \"{request.NewName}\".");

    var (_, renamedName) = await _drive
      .RenameItemAsync(request.DriveId, request.ItemId, request.NewName, cancellationToken)
      .ConfigureAwait(false);

    // Patches only the name of this one row, preferring the name the drive returned.
    _index.UpdateItemName(request.DriveId, request.ItemId, renamedName ?? request.NewName);

    _logger.LogInformation(
      "Connect renamed an item {CorrelationId} {ClientName}", context.CorrelationId, context.ClientName);

    return Applied(
      "rename_item",
      $"Renamed \"{row.Name}\" to \"{renamedName ?? request.NewName}\".",
      new ItemRef(request.DriveId, request.ItemId));
  }

  /// <inheritdoc />
  public async Task<CapabilityResult<MutationResult>> MoveItemAsync(
    MoveItemRequest request, CapabilityContext context, CancellationToken cancellationToken)
  {
    var denied = Gate(RiskClass.DestructiveWrite, request.DriveId, context);

    if (denied is not null)
      return Fail(denied);

    if (!TryResolveItem(request.DriveId, request.ItemId, out var row, out var error))
      return Fail(error!);

    if (!TryResolveTargetFolder(request.DriveId, request.TargetFolderId, request.TargetPath, out var targetId, out var targetError))
      return Fail(targetError!);

    // TryResolveTargetFolder has already swapped "root" for the stored root id, so this compares
    // real ids rather than the alias.
    if (string.Equals(targetId, row!.ParentId, StringComparison.Ordinal))
      return Fail(CapabilityErrorCode.Conflict, "The item is already in that folder.");

    if (string.Equals(targetId, request.ItemId, StringComparison.Ordinal))
      return Fail(CapabilityErrorCode.Conflict, "A folder cannot be moved into itself.");

    // This check runs before the blanket folder refusal below, so a move into the folder's own
    // subtree gets the more specific message.
    if (row.IsFolder && IsDescendantOf(request.DriveId, targetId!, request.ItemId))
      return Fail(CapabilityErrorCode.Conflict, "A folder cannot be moved into one of its own subfolders.");

    // Every folder is refused here, so everything below handles files only. That is why the index
    // patch after the move touches just the item's own row.
    if (row.IsFolder)
    {
      return Fail(
        CapabilityErrorCode.FolderMoveUnsupported,
        "Moving a folder is not supported.",
        "Move the files individually, or move the folder in SharePoint and refresh the index.");
    }

    // The move keeps the item's name, so the clash check uses the current name.
    if (await _drive.GetChildItemByNameAsync(request.DriveId, targetId!, row.Name, cancellationToken).ConfigureAwait(false) is not null)
    {
      return Fail(
        CapabilityErrorCode.NameConflict,
        $"\"{row.Name}\" already exists in the destination folder.",
        "Rename the item first, or choose another destination.");
    }

    // Resolved once, before the dry run, so the preview and the applied summary name the same
    // destination; an empty path reads as "the library root".
    var targetPath = _index.ResolveFolderPath(request.DriveId, targetId!) ?? string.Empty;

    if (request.DryRun)
      return Preview("move_item", $"Would move \"{row.Name}\" to \"{DescribePath(targetPath)}\".");

    // The same drive id is passed as source and destination, so moves stay within one library.
    await _drive
      .MoveItemAsync(request.DriveId, request.ItemId, request.DriveId, targetId!, cancellationToken)
      .ConfigureAwait(false);

    // Sets the new parent id and parent path on the moved row.
    _index.UpdateItemParent(request.DriveId, request.ItemId, targetId!, targetPath);

    _logger.LogInformation(
      "Connect moved an item {CorrelationId} {ClientName}", context.CorrelationId, context.ClientName);

    return Applied(
      "move_item",
      $"Moved \"{row.Name}\" to \"{DescribePath(targetPath)}\".",
      new ItemRef(request.DriveId, request.ItemId));
  }

  /// <inheritdoc />
  public async Task<CapabilityResult<MutationResult>> RecycleItemAsync(
    RecycleItemRequest request, CapabilityContext context, CancellationToken cancellationToken)
  {
    var denied = Gate(RiskClass.DestructiveWrite, request.DriveId, context);

    if (denied is not null)
      return Fail(denied);

    if (!TryResolveItem(request.DriveId, request.ItemId, out var row, out var error))
      return Fail(error!);

    if (request.DryRun)
    {
      return Preview("recycle_item", row!.IsFolder
        ? $"Would send the folder \"{row.Name}\" and everything in it to the recycle bin."
        : $"Would send \"{row.Name}\" to the recycle bin.");
    }

    // The drive delete happens before any index change, so a failed delete leaves the index as it
    // was.
    await _drive.DeleteItemAsync(request.DriveId, request.ItemId, cancellationToken).ConfigureAwait(false);

    // Descendants are read from the index after the delete but before the removal, while the
    // subtree rows still exist. For example, a folder with 3 indexed descendants yields 4 ids, and
    // the summary reports 3 items inside.
    var removed = new List<string> { request.ItemId };

    if (row!.IsFolder)
      removed.AddRange(_index.QueryDescendants(request.DriveId, request.ItemId).Select(item => item.Id));

    _index.RemoveItems(request.DriveId, removed);

    _logger.LogInformation(
      "Connect recycled {RemovedCount} item(s) {CorrelationId} {ClientName}",
      removed.Count, context.CorrelationId, context.ClientName);

    // No ItemRef is returned, because the item no longer exists at its old address.
    return Applied(
      "recycle_item",
      row.IsFolder
        ? $"Sent the folder \"{row.Name}\" and {removed.Count - 1} item(s) inside it to the recycle bin."
        : $"Sent \"{row.Name}\" to the recycle bin.");
  }

  /// <inheritdoc />
  public async Task<CapabilityResult<CopyItemResponse>> CopyItemAsync(
    CopyItemRequest request, CapabilityContext context, CancellationToken cancellationToken)
  {
    // Copy is gated as a ManagedWrite, like folder creation.
    var denied = Gate(RiskClass.ManagedWrite, request.DriveId, context);

    if (denied is not null)
      return CapabilityResult<CopyItemResponse>.Fail(denied);

    if (!TryResolveItem(request.DriveId, request.ItemId, out var row, out var error))
      return CapabilityResult<CopyItemResponse>.Fail(error!);

    if (!TryResolveTargetFolder(request.DriveId, request.TargetFolderId, request.TargetPath, out var targetId, out var targetError))
      return CapabilityResult<CopyItemResponse>.Fail(targetError!);

    // A blank or whitespace-only new name falls back to the source item's name, which is then
    // validated like any other name.
    var targetName = string.IsNullOrWhiteSpace(request.NewName) ? row!.Name : request.NewName!;
    var nameProblem = ItemNameRules.Describe(targetName);

    if (nameProblem is not null)
      return CapabilityResult<CopyItemResponse>.Fail(CapabilityErrorCode.Conflict, nameProblem, false);

    // A folder inside itself would re-enter itself on every level and never terminate.
    if (row!.IsFolder && string.Equals(targetId, request.ItemId, StringComparison.Ordinal))
      return CapabilityResult<CopyItemResponse>.Fail(CapabilityErrorCode.Conflict, "A folder cannot be copied into itself.", false);

    // Copying a folder into any folder in its own subtree is refused, for the same reason it
    // cannot be copied into itself.
    if (row.IsFolder && IsDescendantOf(request.DriveId, targetId!, request.ItemId))
      return CapabilityResult<CopyItemResponse>.Fail(CapabilityErrorCode.Conflict, "A folder cannot be copied into one of its own subfolders.", false);

    // The clash check uses the target name, which may differ from the source name when newName is
    // supplied.
    if (await _drive.GetChildItemByNameAsync(request.DriveId, targetId!, targetName, cancellationToken)
          .ConfigureAwait(false) is not null)
    {
      return CapabilityResult<CopyItemResponse>.Fail(
        CapabilityErrorCode.NameConflict,
        $"\"{targetName}\" already exists in the destination folder.",
        false,
        remediationHint: "Supply newName to copy under a different name.");
    }

    // Already formatted for display here, unlike the raw path kept in MoveItemAsync.
    var targetPath = DescribePath(_index.ResolveFolderPath(request.DriveId, targetId!) ?? string.Empty);

    if (request.DryRun)
    {
      return CapabilityResult<CopyItemResponse>.Ok(new CopyItemResponse(
        JobId: null,
        Applied: false,
        Summary: $"Would copy \"{row.Name}\" to \"{targetPath}\" as \"{targetName}\".",
        targetName));
    }

    // The job receives the drive service and the index and does its own copying and indexing
    // later; nothing in the index changes here.
    var job = new CopyItemJob(
      new CopyItemJobRequest(request.DriveId, request.ItemId, targetId!, row.Name, targetName),
      _drive,
      _index);

    // Exactly one job is queued, so its id is the first element of the returned list.
    var jobId = _jobs.QueueJobs(new IJob[] { job })[0];

    _logger.LogInformation(
      "Connect queued a copy as job {JobId} {CorrelationId} {ClientName}",
      jobId, context.CorrelationId, context.ClientName);

    // Applied is true once the job is queued, not once the copy has finished; the caller follows
    // the job id to see the outcome.
    return CapabilityResult<CopyItemResponse>.Ok(new CopyItemResponse(
      JobId: jobId,
      Applied: true,
      Summary: $"Copying \"{row.Name}\" to \"{targetPath}\" as \"{targetName}\"; follow job {jobId}.",
      targetName));
  }

  /// <inheritdoc />
  public async Task<CapabilityResult<MutationResult>> UpdateItemMetadataAsync(
    UpdateItemMetadataRequest request, CapabilityContext context, CancellationToken cancellationToken)
  {
    var denied = Gate(RiskClass.DestructiveWrite, request.DriveId, context);

    if (denied is not null)
      return Fail(denied);

    // Both field-count limits are checked before the item lookup, so an oversized request fails
    // without touching the index.
    if (request.Fields.Count == 0)
      return Fail(CapabilityErrorCode.Conflict, "At least one field is required.");

    if (request.Fields.Count > MaxFieldsPerRequest)
      return Fail(CapabilityErrorCode.Conflict, $"At most {MaxFieldsPerRequest} fields may be set in one call.");

    if (!TryResolveItem(request.DriveId, request.ItemId, out var row, out var error))
      return Fail(error!);

    // Only the field names appear in the summary, in the dictionary's enumeration order; the
    // values are neither summarised nor logged.
    var names = string.Join(", ", request.Fields.Keys);

    if (request.DryRun)
      return Preview("update_item_metadata", $"Would set {names} on \"{row!.Name}\".");

    // The fields are copied into a new dictionary with an ordinal comparer, so keys differing only
    // in case stay distinct. The index is not patched after this write.
    await _writes
      .UpdateItemFieldsAsync(request.DriveId, request.ItemId, request.Fields.ToDictionary(field => field.Key, field => field.Value, StringComparer.Ordinal), cancellationToken)
      .ConfigureAwait(false);

    _logger.LogInformation(
      "Connect updated item metadata {CorrelationId} {ClientName}", context.CorrelationId, context.ClientName);

    return Applied("update_item_metadata", $"Set {names} on \"{row!.Name}\".", new ItemRef(request.DriveId, request.ItemId));
  }

  /// <summary>
  /// Checks the risk class first; the drive check runs only when that passes, and the first error
  /// found is returned.
  /// </summary>
  private CapabilityError? Gate(RiskClass risk, string driveId, CapabilityContext context)
  {
    return _policy.Authorize(risk, context) ?? _policy.AuthorizeDrive(driveId, context);
  }

  /// <summary>
  /// A blank id skips the index lookup and produces the same NotFound error as an unknown id.
  /// </summary>
  private bool TryResolveItem(string driveId, string itemId, out DriveItemInfo? row, out CapabilityError? error)
  {
    error = null;
    row = string.IsNullOrWhiteSpace(itemId) ? null : _index.GetItem(driveId, itemId);

    if (row is not null)
      return true;

    error = new CapabilityError(
      CapabilityErrorCode.NotFound,
      "No indexed item with that id.",
      false,
      remediationHint: "Refresh the index for this library, then look the item up again before changing it.");

    return false;
  }

  /// <summary>
  /// Turns a folder id or a folder path into a folder id that the index knows, normalising the root
  /// alias.
  /// </summary>
  private bool TryResolveTargetFolder(
    string driveId, string? folderId, string? path, out string? resolved, out CapabilityError? error)
  {
    error = null;
    resolved = null;

    var hasId = !string.IsNullOrWhiteSpace(folderId);
    var hasPath = !string.IsNullOrWhiteSpace(path);

    // Exactly one address, so a request can never silently mean two different things.
    if (hasId == hasPath)
    {
      error = new CapabilityError(
        CapabilityErrorCode.Conflict,
        "Supply exactly one of the folder id or the folder path.",
        false);
      return false;
    }

    // A path is resolved through the index, while an id is taken as given; both must then pass
    // IsKnownFolder.
    resolved = hasPath ? IndexFolderResolver.ResolveFolderIdByPath(_index, driveId, path!) : folderId!;

    if (resolved is null || !IndexFolderResolver.IsKnownFolder(_index, driveId, resolved))
    {
      error = new CapabilityError(
        CapabilityErrorCode.NotFound,
        "No indexed folder at that location.",
        false,
        remediationHint: "List the folder first to confirm where it is, or refresh the index for this library.");
      return false;
    }

    // An empty id or the "root" alias is replaced with the stored root id. When the index has no
    // root id, the original value is kept.
    resolved = string.IsNullOrEmpty(resolved) || resolved == "root"
      ? _index.GetRootFolderId(driveId) ?? resolved
      : resolved;

    return true;
  }

  // True when candidateId is anywhere beneath ancestorId. Used to stop a folder
  // being moved into, or copied into, its own subtree.
  private bool IsDescendantOf(string driveId, string candidateId, string ancestorId)
  {
    // Loads the whole indexed subtree of ancestorId, so the cost grows with the size of that
    // subtree.
    return _index
      .QueryDescendants(driveId, ancestorId)
      .Any(item => string.Equals(item.Id, candidateId, StringComparison.Ordinal));
  }

  private static string DescribePath(string path)
  {
    return string.IsNullOrEmpty(path) ? "the library root" : path;
  }

  private static CapabilityResult<MutationResult> Preview(string operation, string summary)
  {
    // A preview has Applied set to false and no item reference.
    return CapabilityResult<MutationResult>.Ok(new MutationResult(operation, false, summary, null));
  }

  private static CapabilityResult<MutationResult> Applied(string operation, string summary, ItemRef? item = null)
  {
    return CapabilityResult<MutationResult>.Ok(new MutationResult(operation, true, summary, item));
  }

  private static CapabilityResult<MutationResult> Fail(CapabilityError error)
  {
    return CapabilityResult<MutationResult>.Fail(error);
  }

  /// <summary>
  /// Every failure built through this overload passes false for the error's third argument,
  /// matching the errors built in the resolvers.
  /// </summary>
  private static CapabilityResult<MutationResult> Fail(
    CapabilityErrorCode code, string message, string? remediationHint = null)
  {
    return CapabilityResult<MutationResult>.Fail(code, message, false, remediationHint);
  }
}
