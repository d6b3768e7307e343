/*
 * Collects permission grants for a drive's items by paging SharePoint Search result rows for the
 * context's site and matching them to mirrored drive items. AcquireAsync checks the context and
 * URL, then AcquireCoreAsync gets a token, loops PostQueryAsync pages while raising a DocId
 * ratchet, resolves every gathered UniqueId in one repository call and maps each matched row to
 * grants. Failures yield an empty list or the grants from pages gathered so far, while
 * cancellation propagates to the caller.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using FenneRia.Common.Models.Accessibility;
using FenneRia.Integration.Graph.Auth;
using FenneRia.Persistence.Data;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Accessibility;

/// <summary>
/// Permission source that uses SharePoint Search as the ACL oracle.
/// POSTs paged queries to <c>/_api/search/postquery</c> over the whole site, ratcheting on
/// <c>DocId</c>, resolves each exposed hit by its UniqueId to a mirrored drive item and maps
/// it to grants. Any failure is inert: the unit yields no grants.
/// </summary>
public sealed class SearchPermissionSource : IPermissionSource
{
    private readonly IResourceScopedTokenProvider _tokenProvider;
    private readonly HttpClient _http;
    private readonly IDriveIndexRepository _driveIndex;
    private readonly ILogger<SearchPermissionSource>? _logger;
    /// <summary>
    /// Upper bound on pages per acquisition; with 500 rows per page it caps a run at 2,000,000 rows
    /// even if the ratchet keeps advancing.
    /// </summary>
    private const int MaxPages = 4000;

    public SearchPermissionSource(
        IResourceScopedTokenProvider tokenProvider,
        HttpClient http,
        IDriveIndexRepository driveIndex,
        ILogger<SearchPermissionSource>? logger = null)
    {
        _tokenProvider = tokenProvider;
        _http = http;
        _driveIndex = driveIndex;
        _logger = logger;
    }

    public string Name => "search";

    /// <summary>
    /// Checks only that both values are present, so a non-HTTPS or non-SharePoint site still passes
    /// here and is rejected later inside AcquireAsync.
    /// </summary>
    public bool CanServe(PermissionAcquisitionContext ctx) =>
        !string.IsNullOrWhiteSpace(ctx.DriveId) && !string.IsNullOrWhiteSpace(ctx.SiteWebUrl);

    private static bool IsSharePointUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && u.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<PermissionGrant>> AcquireAsync(
        PermissionAcquisitionContext ctx, CancellationToken ct)
    {
        if (!CanServe(ctx) || !IsSharePointUrl(ctx.SiteWebUrl))
            return Array.Empty<PermissionGrant>();
        // Any non-cancellation exception, from the token provider, parser, repository or mapper,
        // collapses to an empty grant list for this unit.
        try
        {
            return await AcquireCoreAsync(ctx, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Search permission acquisition failed for drive {Drive}",
                ctx.DriveId);
            return Array.Empty<PermissionGrant>();
        }
    }

    private async Task<IReadOnlyList<PermissionGrant>> AcquireCoreAsync(
        PermissionAcquisitionContext ctx, CancellationToken ct)
    {
        var token = await _tokenProvider.GetTokenForResourceAsync(ctx.SiteWebUrl, ct);
        if (string.IsNullOrEmpty(token))
        {
            _logger?.LogWarning(
                "No SharePoint token for {Site}; skipping Search permission acquisition",
                ctx.SiteWebUrl);
            return Array.Empty<PermissionGrant>();
        }

        var rows = new List<SearchExposureRow>();
        // Highest DocId taken so far; each page's query text is built from it, and it must
        // strictly increase or paging stops.
        long ratchet = 0;
        for (var page = 0; page < MaxPages; page++)
        {
            ct.ThrowIfCancellationRequested();
            var query = SearchKqlBuilder.BuildQueryText(ctx.SiteWebUrl, ratchet);
            var body = await PostQueryAsync(ctx.SiteWebUrl, token, query, ct);
            // A null body ends paging without discarding earlier pages, so a mid-run refusal
            // returns grants for only the rows gathered before it.
            if (body is null) break; // service refusal or transport failure: stop, keep gathered
            var parsed = SearchHitParser.Parse(body);
            // Stopping when MaxDocId fails to rise above the ratchet keeps a page that repeats
            // earlier results from looping until MaxPages.
            if (parsed.Rows.Count == 0 || parsed.MaxDocId <= ratchet) break; // drained / guard
            rows.AddRange(parsed.Rows);
            ratchet = parsed.MaxDocId;
        }
        if (rows.Count == 0) return Array.Empty<PermissionGrant>();

        // All UniqueIds go to the repository in a single batch lookup rather than one call per
        // row.
        var mirror = _driveIndex.ResolveItemIdsBySpUniqueId(
            ctx.DriveId, rows.Select(r => r.UniqueId).ToList());

        var grants = new List<PermissionGrant>();
        foreach (var row in rows)
        {
            // The row's UniqueId is passed raw to the batch lookup but normalized here, so the
            // dictionary key matches however the id was cased or formatted in the hit.
            if (!mirror.TryGetValue(DriveIndexRepository.NormalizeSpUniqueId(row.UniqueId), out var itemId))
                continue; // not a current mirror item: no grant
            grants.AddRange(SearchPermissionMapper.Map(ctx.DriveId, itemId, row));
        }
        _logger?.LogInformation(
            "Search permission acquisition: {Hits} exposed hits, {Grants} grants for drive {Drive}",
            rows.Count, grants.Count, ctx.DriveId);
        return grants;
    }

    private async Task<string?> PostQueryAsync(string siteUrl, string token, string queryText, CancellationToken ct)
    {
        // Each page asks for up to 500 rows sorted on DocId (Direction 0) with duplicate trimming
        // off, so the largest DocId on a page can serve as the next ratchet.
        var request = new
        {
            request = new
            {
                __metadata = new { type = "Microsoft.Office.Server.Search.REST.SearchRequest" },
                Querytext = queryText,
                SelectProperties = new { results = SearchKqlBuilder.SelectProperties },
                SortList = new { results = new[] { new { Property = "DocId", Direction = 0 } } },
                RowLimit = 500,
                TrimDuplicates = false
            }
        };
        var json = JsonSerializer.Serialize(request);
        // Trimming the trailing slash keeps a site URL ending in "/" from producing "//_api".
        var url = siteUrl.TrimEnd('/') + "/_api/search/postquery";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The replace turns the header into "application/json;odata=nometadata", so responses come
        // back without OData metadata even though the request body is sent as verbose.
        req.Headers.Accept.ParseAdd("application/json;odata=verbose".Replace("verbose", "nometadata"));
        req.Content = new StringContent(json, Encoding.UTF8);
        // The body carries __metadata, so the request content type is odata=verbose.
        var contentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        contentType.Parameters.Add(new NameValueHeaderValue("odata", "verbose"));
        req.Content.Headers.ContentType = contentType;
        try
        {
            // Non-success statuses and transport errors both return null, which AcquireCoreAsync
            // treats as the end of paging.
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Service-side query refusal: fail inert for this unit.
                _logger?.LogWarning("Search query failed ({Status}) for {Site}", resp.StatusCode, siteUrl);
                return null;
            }
            return await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Search query error for {Site}", siteUrl);
            return null;
        }
    }
}
