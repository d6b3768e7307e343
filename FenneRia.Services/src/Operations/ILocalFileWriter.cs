namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Writes content to local disk and opens HTML reports and URLs in a
/// browser.
/// </summary>
public interface ILocalFileWriter
{
    /// <summary>Writes <paramref name="content"/> to
    /// <paramref name="filePath"/>. Returns the written path.</summary>
    Task<string> SaveTextFileAsync(string filePath, string content);

    /// <summary>Opens <paramref name="html"/> in the default browser.</summary>
    bool OpenHtmlInBrowser(string html);

    /// <summary>
    /// Opens an already-built URL in the default browser.
    /// </summary>
    bool OpenUrlInBrowser(string url);

    /// <summary>Opens <paramref name="folderPath"/> in the desktop's file
    /// manager.</summary>
    Task<OpenFolderResult> OpenFolderAsync(string folderPath);
}
