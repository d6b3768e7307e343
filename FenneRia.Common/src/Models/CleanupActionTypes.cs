namespace FenneRia.Models;

// Stable string names for rule action types (avoid typos like "rename" vs "rename_file")
public static class CleanupActionTypes
{
    /// <summary>
    /// Values are matched literally against stored rule actions, and the casing is mixed, so they
    /// must be copied exactly.
    /// </summary>
    public const string Delete = "delete";
    public const string RenameFile = "rename_file";
    /// <summary>
    /// Camel case, unlike the snake-case siblings; changing it would orphan rules already saved
    /// with this value.
    /// </summary>
    public const string FillMetadata = "fillMetadata";
    public const string PurgeRecycle = "purge_recycle";
}
