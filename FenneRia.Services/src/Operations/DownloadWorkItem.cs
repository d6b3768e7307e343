namespace FenneRia.Services.Services.Operations
{
    /// <summary>
    /// One download job.
    /// Immutable value type.
    /// </summary>
    /// <param name="ItemId">The item id.</param>
    /// <param name="TargetRelativePath">Target path relative to the root.</param>
    /// <param name="Name">Display name.</param>
    public readonly record struct DownloadWorkItem(string ItemId, string TargetRelativePath, string Name);
}
