namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Local filesystem path safety checks for downloads and exports.
/// Rejects UNC paths, NUL characters, Windows reserved device names,
/// and `..` segments even before full normalization.
/// </summary>
public static class LocalPathSafety
{
    /// <summary>True when <paramref name="filePath"/> is non-empty, not UNC, not NUL-containing, not `..`.
    /// Returns false for null or empty strings, UNC or NUL-containing paths.</summary>
    public static bool IsPathSafeToWrite(string filePath)
    {
        try
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            if (filePath.StartsWith(@"\\") || filePath.StartsWith("//")) return false;
            if (filePath.Contains('\0')) return false;
            // A ".." segment is rejected on the raw text, before GetFullPath would silently
            // collapse it into a different folder.
            if (Array.Exists(filePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries), s => s == "..")) return false;
            string full = Path.GetFullPath(filePath);
            // Checked again after normalization, since GetFullPath can turn a relative or
            // device-prefixed input into a UNC form.
            if (full.StartsWith(@"\\") || full.StartsWith("//")) return false;
            if (OperatingSystem.IsWindows())
            {
                if (IsWindowsReservedDeviceName(Path.GetFileNameWithoutExtension(full))) return false;
                // Any colon past the drive letter, as in "C:\a\b.txt:s", means an alternate data
                // stream or malformed name, so it is refused.
                if (full.Contains(':') && full.IndexOf(':', 2) > 0) return false;
            }
            // A link may point onto a network share, so the UNC test is repeated on the real
            // target.
            var resolved = ResolveSymlinks(full);
            if (resolved.StartsWith(@"\\") || resolved.StartsWith("//")) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>Walks up to the nearest existing ancestor, resolves it if it is a symlink/junction
    /// to its final target, then reappends the non-existing trailing segments.
    /// Returns the input unchanged when nothing can be resolved.</summary>
    public static string ResolveSymlinks(string path)
    {
        try
        {
            string current = path;
            var stack = new Stack<string>();
            // Missing trailing segments are pushed in reverse, so "C:\x\new\f.txt" with only
            // "C:\x" present stacks "f.txt", then "new".
            while (!string.IsNullOrEmpty(current) && !Directory.Exists(current) && !File.Exists(current))
            {
                stack.Push(Path.GetFileName(current));
                current = Path.GetDirectoryName(current) ?? "";
            }
            if (string.IsNullOrEmpty(current)) return path;
            System.IO.FileSystemInfo fsInfo = Directory.Exists(current)
                ? new DirectoryInfo(current)
                : new FileInfo(current);
            // ResolveLinkTarget returns null for a non-link, in which case the ancestor's own full
            // path is kept.
            string resolved = fsInfo.ResolveLinkTarget(true)?.FullName ?? fsInfo.FullName;
            while (stack.Count > 0) resolved = Path.Combine(resolved, stack.Pop());
            return resolved;
        }
        catch { return path; }
    }

    /// <summary>True when a file basename (sans extension, uppercase-normalized) matches the
    /// COM1-COM9, LPT1-LPT9, CON, PRN, AUX, NUL device names that Windows reserves at every drive level.</summary>
    public static bool IsWindowsReservedDeviceName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Invariant uppercasing makes "con" or "Lpt1" match, whatever the current culture.
        string up = name.ToUpperInvariant();
        return up is "CON" or "PRN" or "AUX" or "NUL" or "COM1" or "LPT1" or "COM2" or "LPT2" or "COM3" or "LPT3" or "COM4" or "LPT4" or "COM5" or "LPT5" or "COM6" or "LPT6" or "COM7" or "LPT7" or "COM8" or "LPT8" or "COM9" or "LPT9";
    }
}
