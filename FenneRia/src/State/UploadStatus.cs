namespace FenneRia.State;

/// <summary>
/// Lifecycle state of a single <see cref="UploadItem"/>.
/// </summary>
public enum UploadStatus
{
    /// <summary>
    /// Complete and Failed are the end states.
    /// </summary>
    Pending,
    Uploading,
    Complete,
    Failed
}
