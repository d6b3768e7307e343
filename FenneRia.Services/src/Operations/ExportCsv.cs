using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// RFC 4180 cell escaper shared by every CSV exporter in the service layer. Also neutralizes
/// spreadsheet formula injection: SharePoint is multi-author, so with "analyze .docx content"
/// enabled a crafted filename like <c>=HYPERLINK("https://evil/","Q4 budget.xlsx")</c> becomes
/// a live formula when the exported CSV is opened in Excel/Sheets. A value starting with an
/// active formula trigger gets a leading apostrophe (an explicit text-coercion prefix); the
/// dialog-side viewer's own sanitizer (<c>sanitizeForCsvExport</c>) uses the same trigger set.
/// </summary>
public static class ExportCsv
{
    /// <summary>Formula trigger characters: = + - @ TAB CR LF.</summary>
    private const string FormulaTriggers = "=+-@\t\r\n";

    public static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Only the first character is checked, so "a=b" is left as is. Doubled quotes are escaped,
        // but the cell is not wrapped in quotes here; the caller must quote the result. For
        // example, =1+1 becomes '=1+1.
        if (FormulaTriggers.Contains(value[0])) value = "'" + value;
        return value.Replace("\"", "\"\"");
    }
}
