using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations
{
    // CSV export job. Flow: ensure the drive index is fresh via the shared blocking scan →
    // resolve the row set from the local index (scope + selection) → stream rows to a CSV file at
    // DestPath. The CSV is transient output at a path the user chose, written directly — not an
    // app-state file, so no .tmp-rename dance.
    //
    // Progress is streaming. CSV field escaping lives in ExportCsvSerializer.

    /// <summary>Background CSV-export job.</summary>
    public sealed class ExportJob : IJob
    {
        /// <summary>Streaming progress cadence: one heartbeat per this many rows. Not user-tunable.</summary>
        private const int ProgressEvery = 500;

        private readonly ExportRequest _request;
        private readonly IScanExecutionService _scanExec;
        private readonly IDriveIndexRepository _driveIndex;
        private readonly IJobService _jobs;
        private readonly ILogger<ExportJob> _logger;

        public ExportJob(
            ExportRequest request,
            IScanExecutionService scanExec,
            IDriveIndexRepository driveIndex,
            IJobService jobs,
            ILogger<ExportJob> logger)
        {
            _request = request;
            _scanExec = scanExec;
            _driveIndex = driveIndex;
            _jobs = jobs;
            _logger = logger;
        }

        public JobType Type => JobType.Export;
        public string DriveId => _request.DriveId;
        public bool Silent => false;
        public JobProgressKind ProgressType => JobProgressKind.Streaming;
        public string FileName => _request.FileName;

        /// <summary>Dedup key: one export per (drive, scope).</summary>
        public string DedupKey =>
            $"export|{_request.DriveId}|{_request.ScopePath ?? string.Empty}";

        /// <summary>Serializes the request to JSON for persistence. Called synchronously at enqueue
        /// time so the caller-minted JobId and this payload cross-reference immediately.</summary>
        public string ToRequestJson() => JsonSerializer.Serialize(_request, CamelCase);

        public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
        {
            _jobs.ReportProgress(ctx.JobId, 0, "Ensuring the index is up to date…");

            // Blocking scan — returns when the index for this drive is current.
            await _scanExec.ExecuteScanAsync(ctx.JobId, _request.DriveId, null, scopePath: null, ct)
                .ConfigureAwait(false);
            // This catches a cancellation that arrives as the scan finishes, before any row is
            // resolved or any file is created.
            ct.ThrowIfCancellationRequested();

            // All rows are loaded before the file is opened, so the total is known for progress.
            // An empty set still writes a header-only CSV.
            var rows = ResolveRows();
            int total = rows.Count;
            _jobs.ReportProgress(ctx.JobId, 0, $"Writing {total:N0} row(s)…", total);

            // wroteAnyBytes flips once the output file exists, so the catch below only deletes a
            // file this job created.
            bool wroteAnyBytes = false;
            try
            {
                // FileMode.Create truncates any file already at DestPath, and FileShare.None keeps
                // other writers and readers out until the stream is disposed.
                await using var stream = new FileStream(_request.DestPath, FileMode.Create, FileAccess.Write, FileShare.None);
                // The encoder is told not to emit a UTF-8 byte-order mark, so the file begins
                // directly with the header row.
                await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // This is set only after the FileStream opens. A failure to open, such as a locked
                // or missing directory, leaves it false, so a file already at that path is not
                // deleted.
                wroteAnyBytes = true;
                ExportCsvSerializer.WriteHeader(writer, Headers);
                int written = 0;
                foreach (var row in rows)
                {
                    ct.ThrowIfCancellationRequested();
                    ExportCsvSerializer.WriteRow(writer, ToFields(row));
                    written++;
                    // With ProgressEvery = 500, progress is reported at rows 500, 1,000 and so on.
                    // A 1,234-row export reports twice here, then once more with 1,234 after the
                    // loop.
                    if (written % ProgressEvery == 0)
                        _jobs.ReportProgress(ctx.JobId, written, $"Writing {written:N0} of {total:N0} row(s)…", total);
                }
                // The flush runs inside the try, so a failure while writing the last buffered
                // bytes still deletes the partial file.
                await writer.FlushAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Cancellation lands here too: delete the partial CSV rather than leave a
                // half-finished file whose completeness the user can't trust.
                if (wroteAnyBytes) TryDeletePartialFile();
                // The exception is rethrown after cleanup, so cancellation and failure reach the
                // job service unchanged.
                throw;
            }

            _jobs.ReportProgress(ctx.JobId, total, $"Exported {total:N0} row(s).", total);
        }

        /// <summary>The index rows to write: the scope subtree (or whole drive), narrowed by the
        /// optional id set and/or folder set, OR'ed together. ScopePath == null is root-scope
        /// (whole drive). A folder selection matches a row by its ParentPath being the folder or
        /// beneath it — ParentPath is the row's container, so the row itself isn't matched by its
        /// path.</summary>
        private IReadOnlyList<DriveItemInfo> ResolveRows()
        {
            var rows = _driveIndex.QueryItems(_request.DriveId, _request.ScopePath).ToList();
            bool hasSelection = _request.SelectedIds.Count > 0 || _request.SelectedFolderPaths.Count > 0;
            if (!hasSelection) return rows;
            var selectedIds = new HashSet<string>(_request.SelectedIds, StringComparer.Ordinal);
            var folderPaths = _request.SelectedFolderPaths;
            return rows.Where(r =>
            {
                // Selected ids and selected folders are OR'ed. A row kept by either one stays, but
                // only within the scope subtree already queried.
                if (selectedIds.Contains(r.Id)) return true;
                string parent = r.ParentPath ?? string.Empty;
                foreach (var folder in folderPaths)
                {
                    // The folder + "/" test matches whole path segments only: folder "a/b" matches
                    // parents "a/b" and "a/b/c" but not "a/bc". An empty-string folder matches
                    // only rows whose ParentPath is null or empty.
                    if (parent == folder || parent.StartsWith(folder + "/", StringComparison.Ordinal)) return true;
                }
                return false;
            }).ToList();
        }

        // Path derived here at row time from ParentPath + Name.
        private static string[] ToFields(DriveItemInfo i) => new[]
        {
            i.Name,
            string.IsNullOrEmpty(i.ParentPath) ? i.Name : i.ParentPath + "/" + i.Name,
            i.IsFolder ? "folder" : "file",
            i.Size.ToString(),
            i.LastModified?.ToString("O") ?? string.Empty,
            i.LastModifiedBy ?? string.Empty,
            i.WebUrl ?? string.Empty,
        };

        // Partial CSV cleanup. Best-effort.
        private void TryDeletePartialFile()
        {
            try
            {
                // The existence check keeps the delete from running when nothing is at the path.
                if (File.Exists(_request.DestPath)) File.Delete(_request.DestPath);
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the original exception from the write
                // path is the one that propagates.
                _logger.LogWarning(ex, "ExportJob: could not delete partial CSV at {Path}", _request.DestPath);
            }
        }

        /// <summary>
        /// These options are shared with ExportJobFactory, so serializing and rehydrating use the
        /// same camelCase property names.
        /// </summary>
        internal static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        private static readonly string[] Headers = { "Name", "Path", "Type", "Size", "LastModified", "LastModifiedBy", "WebUrl" };
    }
}
