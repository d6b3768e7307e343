namespace FenneRia.State;

/// <summary>
/// Closed workspace surface families.
/// </summary>
public enum WorkspaceSurfaceKind
{
    /// <summary>File/folder browsing and compare surfaces.</summary>
    Files,

    /// <summary>Indexed folder locator, including an unnamed drive root.</summary>
    Folder,

    /// <summary>Recycle-bin locator under the base drive.</summary>
    RecycleBin,

    /// <summary>Account identity, cloud package/mounts, then ordered local mounts.</summary>
    Storage
}
