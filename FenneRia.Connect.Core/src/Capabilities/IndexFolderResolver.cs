using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Connect.Core.Capabilities
{
    /// <summary>
    /// Resolves a slash-separated folder path to a folder id against the local index. Not a capability — a shared
    /// lookup for the capabilities that address a folder by path rather than by id.
    /// </summary>
    /// <remarks>
    /// Each path segment is matched by name, case-insensitively, against the indexed children of the current folder,
    /// never a live Graph lookup; a folder the index has not yet recorded does not resolve.
    /// </remarks>
    internal static class IndexFolderResolver
    {
        /// <summary>
        /// Resolves <paramref name="path"/> to a folder id, or <see langword="null"/> when any segment does not match an
        /// indexed folder. The empty path, and a lone "root" segment, both resolve to the drive root.
        /// </summary>
        public static string? ResolveFolderIdByPath(IDriveIndexRepository index, string driveId, string path)
        {
            var rootFolderId = index.GetRootFolderId(driveId);
            // Empty and whitespace-only segments are dropped, so "/a//b/" resolves like "a/b".
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // "root" is special only as the lone segment; in a longer path it is matched as an
            // ordinary folder name.
            if (segments.Length == 0 || (segments.Length == 1 && segments[0] == "root"))
            {
                return rootFolderId;
            }

            var current = rootFolderId;
            foreach (var segment in segments)
            {
                // A null child list counts as no match, so the path does not resolve.
                var items = index.QueryChildrenOfFolder(driveId, current);
                // With several folders differing only in case, the first one the index returns
                // wins.
                var match = items?.FirstOrDefault(item => item.IsFolder && string.Equals(item.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    return null;
                }

                current = match.Id;
            }

            return current;
        }

        /// <summary>
        /// Whether <paramref name="folderId"/> is the drive root (empty or "root") or a folder the index has cached.
        /// </summary>
        public static bool IsKnownFolder(IDriveIndexRepository index, string driveId, string folderId) =>
            string.IsNullOrEmpty(folderId) || folderId == "root" || index.IsCachedFolder(driveId, folderId);
    }
}
