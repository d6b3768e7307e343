namespace FenneRia.Models;

/// <summary>Vocabulary of destinations a cleanup move can target.</summary>
public static class CleanupMoveTargets
{
    /// <summary>A folder identified by id.</summary>
    public const string FolderId = "folderId";

    /// <summary>A folder named under the drive root.</summary>
    public const string FolderNameUnderRoot = "folderNameUnderRoot";

    /// <summary>The drive root itself.</summary>
    public const string DriveRoot = "driveRoot";
}
