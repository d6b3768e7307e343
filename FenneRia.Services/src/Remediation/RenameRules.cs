namespace FenneRia.Services.Services.Remediation;

/// <summary>
/// The file-name characters that break SharePoint sync and links.
/// </summary>
public static class RenameRules
{
    private static readonly char[] SpecialChars = ['~', '"', '#', '%', '&', '*', ':', '<', '>', '?', '/', '\\', '{', '|', '}'];

    /// <summary>Whether <paramref name="name"/> holds one of those characters.</summary>
    public static bool ContainsSpecialChars(string name) => name.IndexOfAny(SpecialChars) >= 0;
}
