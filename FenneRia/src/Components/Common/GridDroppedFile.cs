namespace FenneRia.Components.Common;

/// <summary>
/// A file dropped onto the grid.
/// </summary>
public sealed class GridDroppedFile
{
    /// <summary>
    /// Strings default to empty, so consumers never see null.
    /// </summary>
    public string Name { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// The path of the file relative to the dropped folder root.
    /// </summary>
    public string RelativePath { get; set; } = "";
    public string Type { get; set; } = "";
}
