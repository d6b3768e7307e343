/*
 * Saves a built diagnostic bundle into a caller-chosen directory and reports most failures through
 * a result object instead of throwing. SaveAsync checks the directory, creates it, then branches
 * on HasDiagnostics: either every bundle file goes into one zip, or only the report file is
 * written as plain text. Cancellation still propagates as an exception, while other exceptions
 * become a failed result carrying the exception message. The zip branch validates the bundle's
 * file name before touching disk and moves the finished archive into place only after it has been
 * fully written and closed.
 */
using System.IO.Compression;
using System.Text;

namespace FenneRia.Services.Feedback;

/// <summary>
/// Persists a <see cref="BuiltDiagnosticBundle"/> to a directory on disk. When the bundle has
/// diagnostics the whole zip is written to <c>&lt;directory&gt;/&lt;bundle.ZipFileName&gt;</c>;
/// otherwise only the clean <c>feedback-report.json</c> is written.
/// </summary>
public sealed class FeedbackSaveWriter
{
    public async ValueTask<FeedbackSaveResult> SaveAsync(
        BuiltDiagnosticBundle bundle,
        string? directoryPath,
        CancellationToken cancellationToken)
    {
        // A null bundle throws, unlike a missing directory, which returns a failed result.
        ArgumentNullException.ThrowIfNull(bundle);

        // Whitespace counts as missing, so "  " fails here before any disk access.
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return new FeedbackSaveResult
            {
                Success = false,
                Message = "No destination directory was provided."
            };
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // CreateDirectory does nothing when the directory already exists, so repeated saves
            // into one folder work.
            Directory.CreateDirectory(directoryPath);

            if (bundle.HasDiagnostics)
            {
                return await WriteZipAsync(bundle, directoryPath, cancellationToken).ConfigureAwait(false);
            }

            return await WriteReportOnlyAsync(bundle, directoryPath, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Without this rethrow the general catch below would turn cancellation into an
            // ordinary failed result.
            throw;
        }
        catch (Exception ex)
        {
            return new FeedbackSaveResult
            {
                Success = false,
                Message = "Failed to save the feedback report: " + ex.Message
            };
        }
    }

    // Writes the zip to a sibling temp file in the same directory first, then replaces any existing
    // file of the final name with it. The temp file is removed if anything fails.
    private static async ValueTask<FeedbackSaveResult> WriteZipAsync(
        BuiltDiagnosticBundle bundle,
        string directoryPath,
        CancellationToken cancellationToken)
    {
        // Path.Combine drops directoryPath when the second part is rooted, so the name is checked
        // before it is combined.
        if (!IsSafeFileName(bundle.ZipFileName))
        {
            return UnsafeFileNameResult(bundle.ZipFileName);
        }

        string finalPath = Path.Combine(directoryPath, bundle.ZipFileName);
        string tempPath = Path.Combine(directoryPath, bundle.ZipFileName + ".tmp");

        try
        {
            await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Disposing the archive writes the zip's central directory, so it must close
                // before the stream closes and before the move.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (var file in bundle.Files)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var entry = archive.CreateEntry(file.Name, CompressionLevel.Optimal);
                        await using var entryStream = entry.Open();
                        // Each entry's writer is disposed at the end of the iteration, which
                        // flushes it before the next entry is created; Create mode allows only one
                        // open entry at a time.
                        await using var writer = new StreamWriter(entryStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                        await writer.WriteAsync(file.Content.AsMemory(), cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            if (File.Exists(finalPath))
            {
                // File.Move without an overwrite flag throws when the target exists, so an older
                // zip of the same name is deleted first.
                File.Delete(finalPath);
            }

            File.Move(tempPath, finalPath);
        }
        catch
        {
            // Cancellation and I/O errors both remove the partial temp file, then surface to
            // SaveAsync.
            TryDelete(tempPath);
            throw;
        }

        return new FeedbackSaveResult { Success = true, FilePath = finalPath };
    }

    private static async ValueTask<FeedbackSaveResult> WriteReportOnlyAsync(
        BuiltDiagnosticBundle bundle,
        string directoryPath,
        CancellationToken cancellationToken)
    {
        // The match is ordinal, so a name that differs only in case is not found and the save
        // fails.
        var reportFile = bundle.Files.FirstOrDefault(f =>
            string.Equals(f.Name, "feedback-report.json", StringComparison.Ordinal));

        if (reportFile is null)
        {
            return new FeedbackSaveResult
            {
                Success = false,
                Message = "The bundle did not contain feedback-report.json."
            };
        }

        string path = Path.Combine(directoryPath, "feedback-report.json");
        // Any existing report in the directory is overwritten; it is written without a BOM, like
        // the zip entries.
        await File.WriteAllTextAsync(path, reportFile.Content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), cancellationToken).ConfigureAwait(false);
        return new FeedbackSaveResult { Success = true, FilePath = path };
    }

    private static bool IsSafeFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        if (fileName.IndexOf('/') >= 0 || fileName.IndexOf('\\') >= 0 || fileName.IndexOf(':') >= 0)
        {
            return false;
        }

        if (fileName.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return false;
        }

        // GetFileName strips any directory part, so equality confirms the name is a single path
        // segment.
        return string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal);
    }

    private static FeedbackSaveResult UnsafeFileNameResult(string fileName) =>
        new()
        {
            Success = false,
            Message = "The bundle file name '" + fileName + "' is not a valid file name and was not written."
        };

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup; an orphaned temp file is not actionable for the caller.
        }
    }
}
