/*
 * Exposes the Connect workspace, a local folder, to clients through three policy-gated operations:
 * listing its files, copying an indexed library item into it, and uploading one of its files into
 * an indexed library folder. Policy refusals and bad input come back as a failed CapabilityResult
 * rather than an exception. Client paths pass through the workspace's TryResolve before any file
 * access. Library items and folders are looked up in the drive index. The actual copies are handed
 * to the file transfer service, whose job id is returned to the caller.
 */
using FenneRia.Connect.Common;
using FenneRia.Connect.Common.Workspace;
using FenneRia.Connect.Core.Policy;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Operations;
using Microsoft.Extensions.Logging;

namespace FenneRia.Connect.Core.Capabilities;

public sealed class WorkspaceCapability : IWorkspaceCapability
{
    private readonly ConnectWorkspace _workspace;
    private readonly IDriveIndexRepository _index;
    private readonly IFileTransferService _transfers;
    private readonly ICapabilityPolicy _policy;
    private readonly ILogger<WorkspaceCapability> _logger;

    public WorkspaceCapability(
        ConnectWorkspace workspace,
        IDriveIndexRepository index,
        IFileTransferService transfers,
        ICapabilityPolicy policy,
        ILogger<WorkspaceCapability> logger)
    {
        _workspace = workspace;
        _index = index;
        _transfers = transfers;
        _policy = policy;
        _logger = logger;
    }

    public Task<CapabilityResult<WorkspaceInfo>> GetWorkspaceAsync(
        CapabilityContext context,
        CancellationToken cancellationToken)
    {
        // Listing needs only the read risk class; unlike the other two operations, no entitlement
        // check is made.
        var denied = _policy.Authorize(RiskClass.Read, context);
        if (denied is not null)
        {
            return Task.FromResult(CapabilityResult<WorkspaceInfo>.Fail(denied));
        }

        // EnsureRoot supplies the root that every listed path is made relative to.
        var root = _workspace.EnsureRoot();
        var files = new List<WorkspaceFile>();

        foreach (var path in ContainedFiles.Enumerate(root))
        {
            // Cancellation is checked once per file and surfaces as an OperationCanceledException,
            // not as a failed result.
            cancellationToken.ThrowIfCancellationRequested();
            var info = new FileInfo(path);
            // On a host whose separator is a backslash, a file at docs\a.txt under the root is
            // reported as docs/a.txt.
            var relative = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
            // The fourth field is left null for every listed file.
            files.Add(new WorkspaceFile(relative, info.Length, info.LastWriteTimeUtc, null));
        }

        return Task.FromResult(CapabilityResult<WorkspaceInfo>.Ok(new WorkspaceInfo(root, files)));
    }

    public Task<CapabilityResult<MaterializeResponse>> MaterializeAsync(
        MaterializeRequest request,
        CapabilityContext context,
        CancellationToken cancellationToken)
    {
        // The checks run in a fixed order, and the first refusal is returned: write risk,
        // entitlement, item reference, library access, then the index lookup.
        var denied = _policy.Authorize(RiskClass.Write, context);
        if (denied is not null)
        {
            return Task.FromResult(CapabilityResult<MaterializeResponse>.Fail(denied));
        }

        var entitled = _policy.AuthorizeEntitlement(context);
        if (entitled is not null)
        {
            return Task.FromResult(CapabilityResult<MaterializeResponse>.Fail(entitled));
        }

        // Resolve the library, single- or multi-library.
        if (!ItemRefResolver.TryResolve(request.Id, request.DriveId, request.ItemId, out var itemRef, out var refError))
        {
            return Task.FromResult(CapabilityResult<MaterializeResponse>.Fail(refError!));
        }

        // The library is checked before the index is read, as in PushAsync.
        var driveDenied = _policy.AuthorizeDrive(itemRef.DriveId, context);
        if (driveDenied is not null)
        {
            return Task.FromResult(CapabilityResult<MaterializeResponse>.Fail(driveDenied));
        }

        // The item has to be in the index.
        var item = _index.GetItem(itemRef.DriveId, itemRef.ItemId);
        if (item is null)
        {
            return Task.FromResult(CapabilityResult<MaterializeResponse>.Fail(new CapabilityError(
                CapabilityErrorCode.NotFound,
                "No indexed item with that id.",
                remediationHint: "Refresh the index for this library, then look the item up again.")));
        }

        // A folder has no single file to copy, so it is refused rather than downloaded.
        if (item.IsFolder)
        {
            return Task.FromResult(CapabilityResult<MaterializeResponse>.Fail(new CapabilityError(
                CapabilityErrorCode.InvalidArgument,
                "That item is a folder. Materialize the files inside it individually.",
                remediationHint: "List the folder to see its files.")));
        }

        // Where the copy lands. Explicit path, else the item's own name at the workspace root.
        var workspacePath = string.IsNullOrWhiteSpace(request.Path) ? item.Name : request.Path!;
        // A refused workspace path is reported as Forbidden, carrying the workspace's own
        // explanation.
        if (!_workspace.TryResolve(workspacePath, out var destination, out var resolveProblem))
        {
            return Task.FromResult(CapabilityResult<MaterializeResponse>.Fail(
                new CapabilityError(CapabilityErrorCode.Forbidden, resolveProblem!)));
        }

        // Creating the parent first lets a nested path such as reports/q1/a.xlsx land even when
        // reports/q1 does not exist yet; CreateDirectory does nothing if the folder is already
        // there.
        var directory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(directory);

        // Overwrite means a file already at the destination is replaced. This call blocks on the
        // start of the job instead of awaiting it.
        var jobId = _transfers.StartDownloadAsync(
            itemRef.DriveId,
            new[] { item },
            singleFile: true,
            singleDestPath: destination,
            destDir: directory,
            conflictResolution: DownloadConflictResolution.Overwrite).GetAwaiter().GetResult();

        _logger.LogInformation(
            "Connect materialized an item as job {JobId} {CorrelationId} {ClientName}",
            jobId, context.CorrelationId, context.ClientName);

        // The response repeats the workspace path with the host separator turned into '/' and
        // leading slashes trimmed, so "/a.txt" comes back as "a.txt".
        return Task.FromResult(CapabilityResult<MaterializeResponse>.Ok(new MaterializeResponse(
            jobId,
            destination,
            ToWorkspacePath(workspacePath),
            item.Size)));
    }

    public async Task<CapabilityResult<PushResponse>> PushAsync(
        PushRequest request,
        CapabilityContext context,
        CancellationToken cancellationToken)
    {
        // The gates run in this order: entitlement, path containment, file existence, name rules,
        // library access, destination folder, then the risk class. The risk class comes last
        // because it depends on whether a same-named file already exists.
        var entitled = _policy.AuthorizeEntitlement(context);
        if (entitled is not null)
        {
            return CapabilityResult<PushResponse>.Fail(entitled);
        }

        // Resolve the source inside the workspace. A path that would step outside it is refused.
        if (!_workspace.TryResolve(request.Path, out var source, out var problem))
        {
            return CapabilityResult<PushResponse>.Fail(
                new CapabilityError(CapabilityErrorCode.Forbidden, problem!));
        }

        // File.Exists is false for a directory, so only a regular file can be pushed.
        if (!File.Exists(source))
        {
            return CapabilityResult<PushResponse>.Fail(new CapabilityError(
                CapabilityErrorCode.NotFound,
                "No such file in the FenneRia workspace.",
                remediationHint: "List the workspace to see what is there."));
        }

        var fileName = Path.GetFileName(source);
        // Describe returns null for an acceptable name; otherwise its message is returned as
        // InvalidArgument.
        var problemWithName = ItemNameRules.Describe(fileName);
        if (problemWithName is not null)
        {
            return CapabilityResult<PushResponse>.Fail(new CapabilityError(
                CapabilityErrorCode.InvalidArgument,
                problemWithName));
        }

        // The library is checked before its index is read, so a refusal reveals nothing of what
        // its folders hold.
        var driveDenied = _policy.AuthorizeDrive(request.DriveId, context);
        if (driveDenied is not null)
        {
            return CapabilityResult<PushResponse>.Fail(driveDenied);
        }

        if (!TryResolveTargetFolder(request.DriveId, request.TargetFolderId, request.TargetPath,
                out var folderId, out var folderError))
        {
            return CapabilityResult<PushResponse>.Fail(folderError!);
        }

        var replaced = FindIndexedChild(request.DriveId, folderId!, fileName);
        // Pushing Report.docx into a folder that holds report.docx counts as Destructive, because
        // the name match ignores case.
        var risk = replaced is null ? RiskClass.NonDestructiveCreate : RiskClass.Destructive;

        // The risk gate: replacing an existing file counts as destructive.
        var denied = _policy.Authorize(risk, context);
        if (denied is not null)
        {
            return CapabilityResult<PushResponse>.Fail(denied);
        }

        var size = new FileInfo(source).Length;

        // The plan text is built before the dry-run branch, so a dry run describes exactly the
        // upload a real push would start.
        var planned = replaced is null
            ? $"Would upload \"{fileName}\" ({size} bytes) as a new file."
            : $"Would upload \"{fileName}\" ({size} bytes), replacing the existing file of that name.";

        var replacesRef = replaced is null ? (ItemRef?)null :
            new ItemRef(request.DriveId, replaced.Id);

        // A dry run has already passed every gate a real push would, so a refused dry run means a
        // refused push. It returns no job id and false in the second field.
        if (request.DryRun)
        {
            return CapabilityResult<PushResponse>.Ok(new PushResponse(null, false, planned, fileName, size, replacesRef));
        }

        // Only the local source path is passed; the destination folder is the resolved folderId,
        // never the raw request value.
        var jobId = await _transfers.StartUploadAsync(
            request.DriveId,
            folderId!,
            new[] { source });

        _logger.LogInformation(
            "Connect pushed a workspace file as job {JobId} {CorrelationId} {ClientName}",
            jobId, context.CorrelationId, context.ClientName);

        return CapabilityResult<PushResponse>.Ok(new PushResponse(
            jobId,
            true,
            replaced is null
                ? $"Uploading \"{fileName}\" ({size} bytes) as a new file."
                : $"Uploading \"{fileName}\" ({size} bytes), replacing the existing file of that name.",
            fileName,
            size,
            replacesRef));
    }

    private DriveItemInfo? FindIndexedChild(string driveId, string parentId, string name)
    {
        // A null child list is treated as no match, so the push is classed as creating a new file.
        var children = _index.QueryChildrenOfFolder(driveId, parentId);
        if (children is null)
        {
            return null;
        }

        // Only files are compared, and the comparison ignores case.
        return children.FirstOrDefault(item =>
            !item.IsFolder && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private bool TryResolveTargetFolder(
        string driveId,
        string? folderId,
        string? path,
        out string? resolved,
        out CapabilityError? error)
    {
        error = null;
        resolved = null;

        var hasId = !string.IsNullOrWhiteSpace(folderId);
        var hasPath = !string.IsNullOrWhiteSpace(path);
        // Equal flags cover both the case where neither value is given and the case where both
        // are.
        if (hasId == hasPath)
        {
            error = new CapabilityError(
                CapabilityErrorCode.InvalidArgument,
                "Supply exactly one of the destination folder id or the destination folder path.");
            return false;
        }

        // A path is turned into a folder id through the index, while an id is taken as given.
        // Either way it must pass the known-folder check below.
        resolved = hasPath
            ? IndexFolderResolver.ResolveFolderIdByPath(_index, driveId, path!)
            : folderId;

        if (resolved is null || !IndexFolderResolver.IsKnownFolder(_index, driveId, resolved))
        {
            error = new CapabilityError(
                CapabilityErrorCode.NotFound,
                "No indexed folder at that destination.",
                remediationHint: "List the folder first, or refresh the index for this library.");
            return false;
        }

        // An empty id or the alias "root" is replaced by the drive's own root id when the index
        // has one; otherwise the value is kept. For example, a TargetFolderId of "root" that
        // passes IsKnownFolder becomes the id returned by GetRootFolderId.
        resolved = !string.IsNullOrEmpty(resolved) && resolved != "root" ?
            resolved :
            _index.GetRootFolderId(driveId) ?? resolved;

        return true;
    }

    // Workspace relative paths always use forward slashes, whatever the host's separator is.
    private static string ToWorkspacePath(string relative) =>
        relative.Replace(Path.DirectorySeparatorChar, '/').TrimStart('/');
}
