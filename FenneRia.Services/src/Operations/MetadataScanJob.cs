using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Post-scan job that discovers list column definitions and fetches per-item field values
/// via Graph, then persists both into the local drive index for later metadata analysis.
/// Reports progress as it goes.
/// </summary>
public sealed class MetadataScanJob : IJob
{
    /// <summary>
    /// Shared with the factory so a persisted request is read back with the same camelCase names it
    /// was written with.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };

    private readonly MetadataScanRequest _request;
    private readonly IGraphWriteService  _writeService;
    private readonly IDriveIndexRepository _driveIndex;
    private readonly IJobService          _jobs;

    public MetadataScanJob(
        MetadataScanRequest request,
        IGraphWriteService writeService,
        IDriveIndexRepository driveIndex,
        IJobService jobs)
    {
        _request     = request;
        _writeService = writeService;
        _driveIndex   = driveIndex;
        _jobs         = jobs;
    }

    // ── IJob ────────────────────────────────────────────────────────────────────

    public JobType Type => JobType.MetadataScan;

    public string DriveId => _request.DriveId;

    /// <summary>
    /// Non-silent, so the job is shown with its progress.
    /// </summary>
    public bool Silent => false;

    public JobProgressKind ProgressType => JobProgressKind.Count;

    public string? ToRequestJson() =>
        System.Text.Json.JsonSerializer.Serialize(_request, CamelCase);

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        // ── Discover list columns ───────────────────────────────────────────────
        _jobs.ReportProgress(ctx.JobId, 0, "Discovering list columns...");
        // Columns are saved before item values are fetched, so definitions persist even if the
        // later fetch fails or is cancelled.
        var columns = await _writeService.GetListColumnsAsync(
            _request.SiteId, _request.ListId, ct);

        // Persist list column definitions
        _driveIndex.SaveListColumns(_request.DriveId, columns);

        // ── Fetch per-item field values ─────────────────────────────────────────
        _jobs.ReportProgress(ctx.JobId, 0, $"Found {columns.Count} columns. Fetching field values...");
        var allFields = await _writeService.GetListItemFieldsBatchAsync(
            _request.SiteId, _request.ListId, ct,
            (itemCount, message) =>
            {
                // The item count from the batch callback is passed through as the count-kind
                // progress value.
                _jobs.ReportProgress(ctx.JobId, itemCount, message);
            });

        // Filter to only custom columns
        var customCols = columns
            .Where(c => c.IsCustom)
            .Select(c => c.ColumnName)
            .ToHashSet();
        var filteredFields = new Dictionary<string, Dictionary<string, string>>();
        foreach (var (driveItemId, fields) in allFields)
        {
            // Matching is exact on the column name; field keys differing only in case are dropped.
            var custom = fields
                .Where(kv => customCols.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            // Items with no custom values are left out entirely, so the final count is items with
            // custom data, not items scanned.
            if (custom.Count > 0)
                filteredFields[driveItemId] = custom;
        }

        // Persist all per-item field values
        _driveIndex.SaveItemFieldValues(_request.DriveId, filteredFields);

        // This last progress value is the number of items stored, which can be lower than the
        // counts reported during fetching.
        _jobs.ReportProgress(ctx.JobId, filteredFields.Count, "Metadata scan complete");
    }
}
