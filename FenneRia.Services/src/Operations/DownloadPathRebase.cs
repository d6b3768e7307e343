namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Pure path arithmetic for subtree downloads. Index rows carry drive-absolute
/// <c>ParentPath</c> values (e.g. "Shared/foo/Projects/Active") while browse queries
/// operate on drive-relative paths (e.g. "Projects/Active"). Rebasing lets a download
/// of a subfolder mirror that subfolder rather than nesting under its full absolute
/// path below the download root.
/// </summary>
public static class DownloadPathRebase
{
    /// <summary>
    /// Strip <paramref name="targetFolderDriveRelativePath"/> from the front of a
    /// drive-absolute <paramref name="itemDriveRelativePath"/>. An empty target
    /// (root-level scope) returns the item path unchanged; an item exactly equal to
    /// the target folder itself rebases to <see cref="string.Empty"/>.
    /// </summary>
    public static string RebaseToTarget(string itemDriveRelativePath, string targetFolderDriveRelativePath)
    {
        if (string.IsNullOrEmpty(targetFolderDriveRelativePath))
            return itemDriveRelativePath;

        // A trailing slash is trimmed so that "Projects/" and "Projects" rebase the same way. A
        // target made only of slashes trims to empty and is treated like the root scope.
        var target = targetFolderDriveRelativePath.TrimEnd('/');
        if (target.Length == 0)
            return itemDriveRelativePath;

        var prefix = target + "/";
        // The prefix includes the slash, so a target of "Proj" does not strip "Projects/a.txt".
        // That path falls through unchanged. With target "Projects/Active",
        // "Projects/Active/x/a.txt" rebases to "x/a.txt".
        if (itemDriveRelativePath.StartsWith(prefix, StringComparison.Ordinal))
            return itemDriveRelativePath.Substring(prefix.Length);

        if (itemDriveRelativePath.Equals(target, StringComparison.Ordinal))
            return string.Empty;

        // An item outside the target keeps its full path rather than failing.
        return itemDriveRelativePath;
    }
}
