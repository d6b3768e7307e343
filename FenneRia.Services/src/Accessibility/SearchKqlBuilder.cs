namespace FenneRia.Services.Services.Accessibility;

/// <summary>
/// Builds the KQL inside the search query body.
/// </summary>
public static class SearchKqlBuilder
{
    /// <summary>Page size per call.</summary>
    public const int DefaultRowLimit = 500;

    /// <summary>The property results are sorted by.</summary>
    public const string SortProperty = "DocId";

    /// <summary>
    /// The full queryText: the exposure clause, an optional site-partition
    /// predicate, then an optional IndexDocId greater-than high-water ratchet.
    /// </summary>
    public static string BuildQueryText(string? siteUrlPartition, long docIdRatchet)
    {
        var parts = new List<string> { "(ViewableByExternalUsers:1 OR ViewableByAnonymousUsers:1)" };
        // Blank or whitespace partitions add no site predicate, so the query spans all sites.
        if (!string.IsNullOrWhiteSpace(siteUrlPartition))
            parts.Add("SPSiteURL:" + QuoteValue(siteUrlPartition));
        // Zero or negative means no ratchet, the first page. Example: ratchet 1200 adds
        // IndexDocId>1200, so the next page starts after the largest DocId seen.
        if (docIdRatchet > 0)
            parts.Add($"IndexDocId>{docIdRatchet}");
        return string.Join(" AND ", parts);
    }

    /// <summary>
    /// Embedded quotes are doubled. Example: a"b becomes "a""b".
    /// </summary>
    private static string QuoteValue(string value) =>
        "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// The selected managed properties; UniqueId is the join key.
    /// </summary>
    public static readonly IReadOnlyList<string> SelectProperties =
        ["UniqueId", "DocId", "ViewableByExternalUsers", "ViewableByAnonymousUsers", "SPSiteURL", "Path"];
}
