using System.Diagnostics;
using FenneRia.Common;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Writes text to local disk and hands folders, HTML reports and URLs to the desktop: the
/// operating system's opener (the shell on Windows, <c>open</c> on macOS, <c>xdg-open</c> on
/// Linux) shows each in the file manager or browser the user has set.
/// </summary>
public sealed class LocalFileWriter : ILocalFileWriter
{
    private readonly IExternalUrlLauncher _urls;
    private readonly ILogger<LocalFileWriter> _logger;

    public LocalFileWriter(IExternalUrlLauncher urls, ILogger<LocalFileWriter> logger)
    {
        _urls = urls;
        _logger = logger;
    }

    /// <summary>Refuses paths <see cref="LocalPathSafety"/> does not pass; creates the parent folder.</summary>
    public async Task<string> SaveTextFileAsync(string filePath, string content)
    {
        if (!LocalPathSafety.IsPathSafeToWrite(filePath))
            throw new IOException($"Refusing to write to an unsafe path: {filePath}");
        var full = Path.GetFullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await File.WriteAllTextAsync(full, content);
        return full;
    }

    /// <summary>Writes the page to a new file in the temp folder and opens that file.</summary>
    public bool OpenHtmlInBrowser(string html)
    {
        try
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), AppIdentity.AppName, "reports")).FullName;
            var path = Path.Combine(folder, $"report-{Guid.NewGuid():N}.html");
            File.WriteAllText(path, html);
            return Open(path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write the HTML report");
            return false;
        }
    }

    public bool OpenUrlInBrowser(string url) => _urls.Open(url);

    /// <summary>Opens an existing folder in the desktop's file manager.</summary>
    public Task<OpenFolderResult> OpenFolderAsync(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return Task.FromResult(OpenFolderResult.NotFound);
        return Task.FromResult(Open(Path.GetFullPath(folderPath)) ? OpenFolderResult.Opened : OpenFolderResult.Failed);
    }

    private bool Open(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            // No opener (a headless session) is reported, not thrown.
            _logger.LogError(ex, "Failed to open {Path} on the desktop", path);
            return false;
        }
    }
}
