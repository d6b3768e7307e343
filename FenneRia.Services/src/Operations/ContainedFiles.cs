namespace FenneRia.Services.Services.Operations;

/// <summary>
/// The files that really sit inside a local folder: every regular file in it and its subfolders,
/// without following symbolic links or junctions, which can point anywhere on the machine.
/// Folders that cannot be read are passed over.
/// </summary>
public static class ContainedFiles
{
    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>Full paths of the files below <paramref name="root"/>.</summary>
    public static IEnumerable<string> Enumerate(string root) =>
        Directory.EnumerateFiles(root, "*", Walk);
}
