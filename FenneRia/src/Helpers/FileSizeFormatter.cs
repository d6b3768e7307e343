using FenneRia.Persistence.Utility;

namespace FenneRia.Helpers;

/// <summary>
/// Sizes as the UI shows them ("1.5 KB"), in the one form the index's own reports use.
/// </summary>
public static class FileSizeFormatter
{
    /// <summary>A size, or "—" when it is unknown or zero (nothing to show).</summary>
    public static string Format(long? bytes) => bytes is > 0 ? SqlHelpers.FormatSize(bytes.Value) : "—";

    /// <summary>A size where zero is a real value ("0 B").</summary>
    public static string FormatAllowZero(long bytes) => SqlHelpers.FormatSize(bytes);
}
