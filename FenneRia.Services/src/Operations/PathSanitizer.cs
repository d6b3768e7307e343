namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Path safety utilities for local downloads/exports.
/// Strips invalid filename characters from path segments and ensures
/// resolved paths stay within their destination root, preventing
/// path-traversal attacks from Graph-supplied names.
/// </summary>
internal static class PathSanitizer
{
    /// <summary>
    /// Strip invalid filename characters from a single path segment.
    /// Returns empty if the segment is "." or "..".
    /// </summary>
    public static string SafeSegment(string segment)
    {
        if (segment is "." or "..") return string.Empty;
        // Splitting on every invalid character and rejoining deletes those characters, so "a:b"
        // becomes "ab".
        return string.Concat(segment.Split(Path.GetInvalidFileNameChars()));
    }

    /// <summary>
    /// Sanitize a forward-slash-separated relative path (e.g. from Graph),
    /// returning a safe OS-native relative path.
    /// </summary>
    public static string SafeRelativePath(string relative)
    {
        // Only "/" is split on; a "\" within a segment is removed by SafeSegment on Windows, where
        // it is invalid in a file name.
        var parts = relative
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(SafeSegment)
            .Where(s => s.Length > 0)
            .ToArray();
        // An input made only of separators, dots or invalid characters yields empty, which callers
        // get instead of a Path.Combine error.
        return parts.Length > 0 ? Path.Combine(parts) : string.Empty;
    }

    /// <summary>
    /// Check whether a fully-resolved path is contained within <paramref name="destRoot"/>.
    /// Returns true when the resolved path starts with the root + directory separator.
    /// </summary>
    public static bool IsContainedInRoot(string resolvedPath, string destRoot)
    {
        var root = Path.GetFullPath(destRoot);
        var res  = Path.GetFullPath(resolvedPath);
        // The trailing separator stops a sibling such as "C:\out2" from passing as inside
        // "C:\out"; the root itself also fails, since it lacks the separator.
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // Case is ignored on every platform, so on case-sensitive filesystems a differently cased
        // root still counts as contained.
        return res.StartsWith(prefix,
                              StringComparison.OrdinalIgnoreCase);
    }
}
