using System.Text.Json;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Orchestration;
using Microsoft.Graph.Models;

namespace FenneRia.Connect.Core.Capabilities;

/// <summary>What a <see cref="CopyItemJob"/> copies: one item of a drive into a folder of the same drive, under a name.</summary>
public sealed record CopyItemJobRequest(string DriveId, string ItemId, string TargetFolderId, string SourceName, string TargetName);

/// <summary>
/// Copies one indexed file or folder within its library through the Graph drive service: a file's
/// content is read and written to a new file of the target name, a folder is created and its indexed
/// children are copied into it, depth first. An existing item of the target name is never replaced.
/// </summary>
public sealed class CopyItemJob : IJob
{
    private readonly CopyItemJobRequest _request;
    private readonly IGraphDriveService _drive;
    private readonly IDriveIndexRepository _index;

    public CopyItemJob(CopyItemJobRequest request, IGraphDriveService drive, IDriveIndexRepository index)
    {
        _request = request;
        _drive = drive;
        _index = index;
    }

    public JobType Type => JobType.Copy;
    public string? DriveId => _request.DriveId;
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.ProcessedOverTotal;

    public string ToRequestJson() => JsonSerializer.Serialize(_request, JsonSerializerOptions.Web);

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        var source = _index.GetItem(_request.DriveId, _request.ItemId)
            ?? throw new InvalidOperationException($"\"{_request.SourceName}\" is no longer in the index.");
        var total = source.IsFolder ? 1 + _index.QueryDescendants(_request.DriveId, source.Id).Count : 1;
        await CopyAsync(source, _request.TargetFolderId, _request.TargetName, total, ctx, ct).ConfigureAwait(false);
    }

    private async Task CopyAsync(DriveItemInfo source, string targetParentId, string targetName, int total, IJobContext ctx, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var (createdId, _) = await _drive.CreateChildItemAsync(_request.DriveId, targetParentId, new DriveItem
        {
            Name = targetName,
            Folder = source.IsFolder ? new Folder() : null,
            File = source.IsFolder ? null : new FileObject(),
            AdditionalData = new Dictionary<string, object> { ["@microsoft.graph.conflictBehavior"] = "fail" },
        }, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(createdId))
        {
            throw new InvalidOperationException($"SharePoint returned no item for the copy of \"{source.Name}\".");
        }

        if (!source.IsFolder)
        {
            await using var content = await _drive.GetItemContentAsync(_request.DriveId, source.Id, ct).ConfigureAwait(false);
            await _drive.PutItemContentAsync(_request.DriveId, createdId, content, ct).ConfigureAwait(false);
        }

        ctx.Report(new JobProgress(1, "items", total, $"Copied {source.Name}", Durable: true));
        foreach (var child in source.IsFolder ? _index.QueryChildrenOfFolder(_request.DriveId, source.Id) ?? [] : [])
        {
            await CopyAsync(child, createdId, child.Name, total, ctx, ct).ConfigureAwait(false);
        }
    }
}
