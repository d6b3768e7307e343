namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Lists the files under a local folder (a sync's local copy, the Connect workspace) that really
/// sit inside it. A linked folder is never entered, and a linked file counts only when its target
/// is inside the folder too, so nothing outside can be read or sent through a link planted inside.
/// </summary>
public static class ContainedFiles
{
    /// <summary>
    /// Full paths of the contained files, at any depth. Folders that cannot be read are skipped.
    /// </summary>
    public static IEnumerable<string> Enumerate(string root)
    {
        var rootInfo = new DirectoryInfo(Path.GetFullPath(root));
        var realRoot = (rootInfo.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? rootInfo.FullName)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Linux paths compare case-sensitively, other platforms ignoring case.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
        var pending = new Stack<DirectoryInfo>();
        pending.Push(rootInfo);
        while (pending.Count > 0)
        {
            foreach (var entry in pending.Pop().EnumerateFileSystemInfos("*", options))
            {
                if (entry is DirectoryInfo folder)
                {
                    if (folder.LinkTarget is null)
                    {
                        pending.Push(folder);
                    }
                }
                else if (entry.LinkTarget is null)
                {
                    yield return entry.FullName;
                }
                else if (entry.ResolveLinkTarget(returnFinalTarget: true) is { Exists: true } target
                         && target.FullName.StartsWith(realRoot + Path.DirectorySeparatorChar, comparison))
                {
                    yield return entry.FullName;
                }
            }
        }
    }
}
