using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services;

public sealed class LocalFileService(ILogger<LocalFileService> logger)
{
    private static readonly TimeSpan DialogTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Photino dialog round-trip faster than this means the dialog probably didn't show
    /// and the empty result is the platform-dialog-failure path,
    /// not the user-cancelled path.
    /// </summary>
    private const int InstantFailMs = 1000;

    /// <summary>
    /// Show a native file-save dialog. Returns the chosen path
    /// or null when the user cancels. If the save dialog fails to show, a folder picker
    /// is used instead so report/export downloads still have a destination.
    /// </summary>
    public async Task<string?> ShowSaveFileDialogAsync(
        string suggestedFileName,
        string? fileType   = null,
        string title       = "Save File")
    {
        var (path, _) = await ChooseSaveDestinationAsync(suggestedFileName, fileType, title);
        return path;
    }

    /// <summary>
    /// Show the native save dialog and write text content without blocking Photino's UI callback.
    /// This is the common export/report path: return null path on cancellation and throw on a real IO error.
    /// </summary>
    public async Task<string?> SaveTextFileAsync(
        string suggestedFileName,
        string content,
        string? fileType = null,
        string title = "Save File",
        CancellationToken cancellationToken = default)
    {
        var (path, isFallback) = await ChooseSaveDestinationAsync(suggestedFileName, fileType, title);
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // The write runs on the thread pool so Photino's UI callback thread is not held during
        // disk IO.
        return await Task.Run(() => WriteTextFileAsync(path, isFallback, content, cancellationToken), cancellationToken);
    }

    private static async Task<string> WriteTextFileAsync(
        string path,
        bool isFallback,
        string content,
        CancellationToken cancellationToken)
    {
        // A path the user chose in the dialog is overwritten as the user confirmed; only fallback
        // paths must avoid existing files.
        if (!isFallback)
        {
            await System.IO.File.WriteAllTextAsync(path, content, cancellationToken);
            return path;
        }

        var candidate = path;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var created = false;
            try
            {
                // CreateNew fails if the file already exists, which is what turns a name collision
                // into a retry instead of an overwrite.
                await using var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true);
                created = true;
                await using var writer = new StreamWriter(stream);
                await writer.WriteAsync(content.AsMemory(), cancellationToken);
                return candidate;
            }
            catch (IOException) when (!created && System.IO.File.Exists(candidate))
            {
                // Fallback destinations are picked before the report body exists. If another
                // writer created the same name in that window, never overwrite it: choose a fresh suffix.
                candidate = BuildNonOverwritingPath(Path.GetDirectoryName(candidate)!, Path.GetFileName(candidate));
            }
        }
    }

    // -- Save-destination chooser ------------------------------

    /// <summary>
    /// Presents the native save dialog and, if it could not appear at all, falls back
    /// to a folder-picker-based destination so the user can still export.
    /// On Windows the dialog is shown directly from the calling thread; elsewhere it is
    /// marshalled through <c>PhotinoWindow.Invoke</c>. The wait for the result is bounded
    /// by a timeout.
    /// </summary>
    private async Task<SaveDestination> ChooseSaveDestinationAsync(
        string suggestedFileName,
        string? fileType,
        string title)
    {
        // Dialogs need the main window; calling before it exists throws instead of returning null.
        var window = Program.MainWindow
            ?? throw new InvalidOperationException("Application window not available");

        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // Desktop can resolve to an empty string on some systems, so the path is rebuilt under the
        // user profile.
        if (string.IsNullOrEmpty(desktopPath))
            desktopPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");

        var defaultPath = Path.Combine(desktopPath, suggestedFileName);
        var filters = BuildFileFilters(fileType, suggestedFileName);

        // Use RunContinuationsAsynchronously so that SetResult doesn't directly run our
        // continuation on whatever thread completes the dialog.
        var tcs = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Elapsed time is the only signal that separates a dialog that never appeared from a user
        // cancel.
        var sw = Stopwatch.StartNew();

        // On Windows call the dialog directly from this thread; elsewhere marshal
        // through PhotinoWindow.Invoke().
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var result = window.ShowSaveFile(title, defaultPath, filters);
                tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }
        else
        {
            window.Invoke(() =>
            {
                try
                {
                    var result = window.ShowSaveFile(title, defaultPath, filters);
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
        }

        // Timeout backstop: if no result arrives within DialogTimeout, give up rather than hang forever.
        using var cts = new CancellationTokenSource(DialogTimeout);

        // WaitAsync only stops waiting after 60 seconds and throws OperationCanceledException; the
        // dialog itself may still be open.
        var chosen = await tcs.Task.WaitAsync(cts.Token);
        sw.Stop();

        // User picked a path — happy path.
        if (!string.IsNullOrEmpty(chosen))
            return new(chosen, false);

        // Empty result. Two sub-cases:
        // (1) User dismissed the dialog properly.
        // (2) Platform call failed and the dialog never showed.
        // Distinguish by elapsed duration — under 1s is (2); longer is most likely (1).
        if (sw.ElapsedMilliseconds < InstantFailMs)
        {
            logger.LogWarning(
                "Save dialog returned empty in {Ms}ms — assuming dialog failed",
                sw.ElapsedMilliseconds);
            // Fallthrough to folder picker.
            var fallbackWatch = Stopwatch.StartNew();
            // The folder picker has its own 60-second timeout, so one save can wait up to about
            // two minutes in total.
            var folder = (await ShowOpenFolderDialogAsync(
                "Choose a folder for " + title,
                desktopPath,
                multiSelect: false))?.FirstOrDefault();

            fallbackWatch.Stop();

            if (string.IsNullOrWhiteSpace(folder))
            {
                // A picker that also returns nothing in under a second is treated as a platform
                // failure rather than a cancel, so the caller gets an exception instead of a
                // silent null.
                if (fallbackWatch.ElapsedMilliseconds < InstantFailMs)
                    throw new InvalidOperationException(
                        "Native save dialog and folder-picker fallback both failed to show");

                // A slow empty picker result is a cancel; IsFallback stays true but the null path
                // makes callers stop.
                return new(null, true);
            }

            // Only the file name part of the suggestion is used, so any folders in
            // suggestedFileName are ignored.
            var destinationPath = BuildNonOverwritingPath(folder, Path.GetFileName(suggestedFileName));
            logger.LogInformation("Using folder-picker fallback for save destination {Destination}", destinationPath);
            return new(destinationPath, true);
        }
        // An empty result that took a second or longer is a user cancel, so no fallback is tried.
        return new(null, false);
    }

    private sealed record SaveDestination(string? Path, bool IsFallback);

    // -- Folder picker ----------------------------------------

    /// <summary>Show a native folder picker dialog. Returns the chosen folders, or null if cancelled.</summary>
    public async Task<string[]?> ShowOpenFolderDialogAsync(
        string title = "Select Folder",
        string? initialPath = null,
        bool multiSelect = false)
    {
        var window = Program.MainWindow
            ?? throw new InvalidOperationException("Application window not available");

        var defaultDir = !string.IsNullOrEmpty(initialPath)
            ? initialPath
            : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        if (string.IsNullOrEmpty(defaultDir))
            defaultDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        var tcs = new TaskCompletionSource<string[]?>(TaskCreationOptions.RunContinuationsAsynchronously);

        window.Invoke(() =>
        {
            try
            {
                var result = window.ShowOpenFolder(title, defaultDir, multiSelect);
                // An empty selection is normalised to null, so callers only check for null to
                // detect a cancel.
                tcs.TrySetResult(result is { Length: > 0 } ? result : null);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        using var cts = new CancellationTokenSource(DialogTimeout);
        return await tcs.Task.WaitAsync(cts.Token);
    }

    // ── Open-file picker ──────────────────────────────────────

    /// <summary>Show a native multi-file open dialog. Returns an empty array if cancelled.</summary>
    public async Task<string[]?> ShowOpenFilesDialogAsync(
        string title = "Select Files",
        bool multiSelect = true,
        string? initialPath = null)
    {
        var window = Program.MainWindow
            ?? throw new InvalidOperationException("Application window not available");

        var defaultDir = !string.IsNullOrEmpty(initialPath)
            ? initialPath
            : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        if (string.IsNullOrEmpty(defaultDir))
            defaultDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        var tcs = new TaskCompletionSource<string[]?>(TaskCreationOptions.RunContinuationsAsynchronously);

        window.Invoke(() =>
        {
            try
            {
                var result = window.ShowOpenFile(title, defaultDir, multiSelect, null);
                // This picker reports a cancel as an empty array, not null, unlike the folder
                // picker.
                tcs.TrySetResult(result ?? []);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        using var cts = new CancellationTokenSource(DialogTimeout);
        return await tcs.Task.WaitAsync(cts.Token);
    }

    // -- File filters -----------------------------------------

    private static (string Label, string[] Patterns)[] BuildFileFilters(
        string? fileType,
        string suggestedFileName)
    {
        // An explicit fileType wins over the suggested name's extension; a leading dot is removed
        // and case is ignored, so "report.CSV" gives "csv".
        var extension = (fileType ?? Path.GetExtension(suggestedFileName)?.TrimStart('.'))?.ToLowerInvariant();

        return extension switch
        {
            "zip"  => [("ZIP Archives", ["*.zip"]),       ("All Files", ["*.*"])],
            "exe"  => [("Executables",  ["*.exe"]),        ("All Files", ["*.*"])],
            "appimage" => [("AppImage",  ["*.AppImage"]),   ("All Files", ["*.*"])],
            "csv"  => [("CSV Files",    ["*.csv"]),        ("All Files", ["*.*"])],
            "pdf"  => [("PDF Files",    ["*.pdf"]),        ("All Files", ["*.*"])],
            "xls" or "xlsx" => [("Excel Files", ["*.xlsx", "*.xls"]), ("All Files", ["*.*"])],
            "doc" or "docx" => [("Word Files",  ["*.docx", "*.doc"]), ("All Files", ["*.*"])],
            "png" or "jpg" or "gif" or "bmp" or "jpeg"
                   => [("Image Files",  ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp"]), ("All Files", ["*.*"])],
            _      => !string.IsNullOrEmpty(extension)
                        ? [($"{extension.ToUpperInvariant()} Files", [("*." + extension)]),
                           ("All Files", ["*.*"])]
                        : [("All Files", ["*.*"])]
        };
    }

    /// <summary>
    /// The returned name is only free at the moment it is checked; the caller must still create it
    /// with CreateNew.
    /// </summary>
    private static string BuildNonOverwritingPath(string destinationFolder, string suggestedFileName)
    {
        var fileName = string.IsNullOrWhiteSpace(suggestedFileName) ? "export" : Path.GetFileName(suggestedFileName);
        foreach (var invalid in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(invalid, '_');
        // Trailing spaces and dots are trimmed because Windows drops them, which could make two
        // names point at the same file.
        fileName = fileName.TrimEnd(' ', '.');
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "export";
        // A reserved device stem such as the one LocalPathSafety detects gets a "_" prefix so the
        // file does not open a device.
        if (OperatingSystem.IsWindows() && LocalPathSafety.IsWindowsReservedDeviceName(Path.GetFileNameWithoutExtension(fileName)))
            fileName = "_" + fileName;

        var candidate = Path.Combine(destinationFolder, fileName);
        if (!System.IO.File.Exists(candidate))
            return candidate;

        var extension = Path.GetExtension(fileName);
        var name = Path.GetFileNameWithoutExtension(fileName);
        // Counting starts at 2, so with "a.csv" taken the candidates are "a (2).csv", "a (3).csv"
        // and so on until one is missing.
        for (var suffix = 2; ; suffix++)
        {
            candidate = Path.Combine(destinationFolder, $"{name} ({suffix}){extension}");
            if (!System.IO.File.Exists(candidate))
                return candidate;
        }
    }
}
