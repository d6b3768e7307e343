/*
 * Renders a list of rows as CSV, a Markdown pipe table or an indented JSON array, with every
 * format driven by the same column list, where each column supplies a header string and a function
 * that turns a row into a cell string. CSV and Markdown emit a header line followed by one line
 * per row. JSON instead emits one object per row keyed by header, so it first rejects duplicate
 * headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services.Services.Export;

public static class TabularExporter
{
    public static string ToCsv<T>(IReadOnlyList<TabularColumn<T>> columns, IReadOnlyList<T> rows)
    {
        var sb = new StringBuilder();
        // With no rows the result is just the header line, ended by a newline like every row.
        sb.AppendLine(string.Join(",", columns.Select(c => CsvCell(c.Header))));
        foreach (var row in rows)
        {
            sb.AppendLine(string.Join(",", columns.Select(c => CsvCell(c.Value(row)))));
        }

        return sb.ToString();
    }

    // CSV cell: value quoted only when it contains a delimiter/quote/newline.
    internal static string CsvCell(string value)
    {
        var escaped = ExportCsv.Escape(value);
        // The quoting test looks at the raw value, not the escaped one: a,b comes back wrapped in
        // quotes while ab gets none.
        return value.IndexOfAny(new[] { '"', ',', '\n', '\r' }) < 0 ? escaped : "\"" + escaped + "\"";
    }

    public static string ToMarkdown<T>(IReadOnlyList<TabularColumn<T>> columns, IReadOnlyList<T> rows)
    {
        var sb = new StringBuilder();
        sb.Append("| ").Append(string.Join(" | ", columns.Select(c => MdCell(c.Header)))).AppendLine(" |");
        sb.Append("| ").Append(string.Join(" | ", columns.Select(_ => "---"))).AppendLine(" |");
        foreach (var row in rows)
        {
            sb.Append("| ").Append(string.Join(" | ", columns.Select(c => MdCell(c.Value(row))))).AppendLine(" |");
        }

        return sb.ToString();
    }

    // Markdown table cell: keep the pipe table intact — escape the cell separator and
    // collapse line breaks (which would otherwise end the row).
    private static string MdCell(string value)
    {
        // Backslashes are doubled first so the backslash added before each pipe is not doubled
        // again; a|b becomes a\|b, and a CRLF becomes two spaces.
        return value
            .Replace("\\", "\\\\")
            .Replace("|", "\\|")
            .Replace("\r", " ")
            .Replace("\n", " ");
    }

    public static string ToJson<T>(IReadOnlyList<TabularColumn<T>> columns, IReadOnlyList<T> rows)
    {
        EnsureDistinctHeaders(columns);

        using var stream = new MemoryStream();
        // Disposing the writer at the end of this block flushes its buffer into the stream before
        // ToArray reads it; with no rows the output is an empty array.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartArray();
            foreach (var row in rows)
            {
                writer.WriteStartObject();
                foreach (var column in columns)
                {
                    writer.WriteString(column.Header, column.Value(row));
                }

                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void EnsureDistinctHeaders<T>(IReadOnlyList<TabularColumn<T>> columns)
    {
        // GroupBy uses the default case-sensitive string comparer, so Name and name may coexist.
        var duplicate = columns
            .GroupBy(c => c.Header)
            .FirstOrDefault(g => g.Count() > 1);

        if (duplicate is not null)
        {
            throw new ArgumentException($"Duplicate export column header: '{duplicate.Key}'.", nameof(columns));
        }
    }
}
