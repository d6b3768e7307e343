using System.Globalization;
using Dapper;

namespace FenneRia.Persistence.Utility;

/// <summary>
/// Shared SQL fragments for the DriveItems queries. The fragments hold only placeholders; every
/// value goes in the parameters from <see cref="BuildScopeParams"/>.
/// </summary>
public static class SqlHelpers
{
    /// <summary>
    /// WHERE fragment for one drive, narrowed to the items under <paramref name="scopePath"/>
    /// (its direct children and every deeper descendant) when a scope is given.
    /// </summary>
    public static string BuildScopeWhere(string driveId, string? scopePath, string tableAlias)
    {
        var a = string.IsNullOrEmpty(tableAlias) ? "" : tableAlias + ".";
        return string.IsNullOrEmpty(scopePath)
            ? $"{a}DriveId = @DriveId"
            : $"{a}DriveId = @DriveId AND ({a}ParentPath = @ScopePath OR {a}ParentPath LIKE @ScopePrefix ESCAPE '\\')";
    }

    /// <summary>Parameters for the placeholders of <see cref="BuildScopeWhere"/>.</summary>
    public static DynamicParameters BuildScopeParams(string driveId, string? scopePath)
    {
        var p = new DynamicParameters();
        p.Add("DriveId", driveId);
        if (!string.IsNullOrEmpty(scopePath))
        {
            p.Add("ScopePath", scopePath);
            p.Add("ScopePrefix", EscapeLikePattern(scopePath) + "/%");
        }
        return p;
    }

    /// <summary>
    /// Escapes the LIKE wildcards (<c>%</c>, <c>_</c>) and the escape character itself, for use
    /// with <c>ESCAPE '\'</c>, so that the text matches literally.
    /// </summary>
    public static string EscapeLikePattern(string value)
        => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>Human-readable size, e.g. 1536 → "1.5 KB".</summary>
    public static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{bytes} B" : string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1}", v, units[i]);
    }
}
