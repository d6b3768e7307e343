using FenneRia.Services.Services.Export;

namespace FenneRia.Helpers;

/// <summary>
/// CSV text of a grid's visible columns, with the service layer's cell escaping
/// (<see cref="TabularExporter"/>).
/// </summary>
public static class CsvWriter
{
    /// <summary>One header line, then one line per row; cells in header order.</summary>
    public static string Build(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        var columns = headers
            .Select((header, i) => new TabularColumn<IReadOnlyList<string>>(header, row => i < row.Count ? row[i] ?? "" : ""))
            .ToList();
        return TabularExporter.ToCsv(columns, rows.ToList());
    }
}
