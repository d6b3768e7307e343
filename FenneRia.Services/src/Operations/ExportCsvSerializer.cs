using FenneRia.Services.Services.Export;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Writes the lines of an <see cref="ExportJob"/> CSV: comma-separated cells escaped through
/// <see cref="ExportCsv.Escape"/> and quoted the way <see cref="TabularExporter"/> quotes them.
/// </summary>
public static class ExportCsvSerializer
{
    public static void WriteHeader(TextWriter writer, IEnumerable<string> headers) => WriteRow(writer, headers);

    public static void WriteRow(TextWriter writer, IEnumerable<string> fields) =>
        writer.WriteLine(string.Join(",", fields.Select(TabularExporter.CsvCell)));
}
