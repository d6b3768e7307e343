using System.Text.Json;

namespace FenneRia.Services.Services.Accessibility;

/// <summary>
/// Parses the raw search query response into <see cref="SearchExposureRow"/>s.
/// This parser reads the
/// <c>PrimaryQueryResult.RelevantResults.Table.Rows</c> grid, pairing its
/// <c>{Key, Value}</c> cells.
/// </summary>
public static class SearchHitParser
{
    /// <summary>
    /// Parses one search page. A missing or unexpected shape yields an empty
    /// page (and a zero high-water mark). The high-water mark is the largest
    /// DocId seen, including rows skipped for lacking a UniqueId.
    /// </summary>
    public static SearchHitPage Parse(string? json)
    {
        var rows = new List<SearchExposureRow>();
        long maxDocId = 0;
        if (string.IsNullOrWhiteSpace(json))
            return new SearchHitPage(rows, 0);

        // Malformed JSON throws here rather than yielding an empty page; only blank input and
        // wrong shapes are tolerated.
        using var doc = JsonDocument.Parse(json);
        foreach (var rowEl in RowElements(doc.RootElement))
        {
            // Rows that are not objects or lack Cells contribute nothing, not even to the
            // high-water mark.
            if (rowEl.ValueKind != JsonValueKind.Object || !rowEl.TryGetProperty("Cells", out var cells))
                continue;
            // Later cells with the same key overwrite earlier ones, so the last duplicate wins.
            string uniqueId = "";
            long docId = 0;
            bool anon = false, ext = false;
            foreach (var cell in Children(cells))
            {
                if (cell.ValueKind != JsonValueKind.Object) continue;
                if (!cell.TryGetProperty("Key", out var kEl) || kEl.ValueKind != JsonValueKind.String) continue;
                if (!cell.TryGetProperty("Value", out var valEl)) continue;
                string? valText = CellString(valEl);
                switch (kEl.GetString())
                {
                    case "UniqueId": uniqueId = valText ?? ""; break;
                    // A non-numeric DocId leaves docId at 0, which never raises the high-water
                    // mark.
                    case "DocId": long.TryParse(valText, out docId); break;
                    case "ViewableByAnonymousUsers": anon = ParseBool(valText); break;
                    case "ViewableByExternalUsers": ext = ParseBool(valText); break;
                }
            }
            // Taken before the UniqueId check so skipped rows still advance paging; otherwise a
            // page of unmappable rows would be fetched again.
            if (docId > maxDocId) maxDocId = docId;
            if (uniqueId.Length == 0) continue;   // unmappable; its grants can't be keyed
            rows.Add(new SearchExposureRow
            {
                UniqueId = uniqueId,
                DocId = docId,
                ViewableByAnonymousUsers = anon,
                ViewableByExternalUsers = ext
            });
        }
        return new SearchHitPage(rows, maxDocId);
    }

    /// <summary>The rows collection under PrimaryQueryResult.RelevantResults.Table.Rows.</summary>
    private static IEnumerable<JsonElement> RowElements(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("PrimaryQueryResult", out var pqr) ||
            pqr.ValueKind != JsonValueKind.Object)
            return Array.Empty<JsonElement>();
        if (!pqr.TryGetProperty("RelevantResults", out var rr) || rr.ValueKind != JsonValueKind.Object)
            return Array.Empty<JsonElement>();
        if (rr.TryGetProperty("Table", out var table) && table.ValueKind == JsonValueKind.Object
            && table.TryGetProperty("Rows", out var rows))
            return Children(rows);
        return Array.Empty<JsonElement>();
    }

    /// <summary>Array items, or the items of a wrapper object's array-valued property.</summary>
    private static IEnumerable<JsonElement> Children(JsonElement el)
    {
        // Accepts either a bare array or an object wrapping it under "results"; anything else
        // reads as no items.
        JsonElement arr = el.ValueKind == JsonValueKind.Array ? el
            : (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("results", out var r)) ? r
            : default;
        return arr.ValueKind == JsonValueKind.Array ? arr.EnumerateArray() : Array.Empty<JsonElement>();
    }

    /// <summary>A cell's value as text across JSON scalar kinds.</summary>
    private static string? CellString(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Null => null,
        _ => v.GetRawText()
    };

    /// <summary>
    /// Search booleans arrive as "true" / "1" / "False" strings. Anything
    /// unrecognized parses as false.
    /// </summary>
    private static bool ParseBool(string? raw) =>
        bool.TryParse(raw, out var b) ? b : raw == "1";
}
