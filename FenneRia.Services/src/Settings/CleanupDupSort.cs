namespace FenneRia.Services.Services.Settings;

/// <summary>
/// Cleanup Duplicates matrix sort mode.
/// </summary>
public enum CleanupDupSort
{
    /// <summary>
    /// Reclaimable sorts by the space that removing the copies would free.
    /// </summary>
    Reclaimable,
    Copies,
    Name,
    SizeEach
}
