using System.Net.Http.Headers;
using System.Text.Json;
using FenneRia.Common.Models;
using FenneRia.Integration.Graph.Auth;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// A site's first-stage recycle bin through SharePoint REST on the site's own host
/// (<c>{siteUrl}/_api/web/recyclebin</c>), with a token for that host; the tenant's sites through
/// Graph. A site's id and address are matched through the local site list.
/// </summary>
public sealed class RecycleBinService : IRecycleBinService
{
    private readonly HttpClient _http;
    private readonly IResourceScopedTokenProvider _tokens;
    private readonly IGraphAccessTokenProvider _graphTokens;
    private readonly ISiteRepository _sites;
    private readonly IRecycleBinCacheService _cache;
    private readonly ILogger<RecycleBinService> _logger;

    public RecycleBinService(
        HttpClient http,
        IResourceScopedTokenProvider tokens,
        IGraphAccessTokenProvider graphTokens,
        ISiteRepository sites,
        IRecycleBinCacheService cache,
        ILogger<RecycleBinService> logger)
    {
        _http = http;
        _tokens = tokens;
        _graphTokens = graphTokens;
        _sites = sites;
        _cache = cache;
        _logger = logger;
    }

    public async Task<List<SiteInfoDto>> GetAllSitesAsync(CancellationToken ct = default)
    {
        var token = await _graphTokens.GetTokenAsync(ct);
        var sites = new List<SiteInfoDto>();
        // Graph returns the tenant's sites in pages; the loop follows "@odata.nextLink" until a
        // page has none.
        string? url = "https://graph.microsoft.com/v1.0/sites?search=*";
        while (url is not null)
        {
            // An empty answer body would leave doc null and throw on RootElement.
            using var doc = (await SendAsync(HttpMethod.Get, url, token, ct))!;
            foreach (var s in doc.RootElement.GetProperty("value").EnumerateArray())
            {
                sites.Add(new SiteInfoDto
                {
                    SiteId = Text(s, "id") ?? "",
                    SiteName = Text(s, "displayName") ?? Text(s, "name") ?? "",
                    SiteUrl = Text(s, "webUrl") ?? "",
                });
            }
            // Graph names the next link "@odata.nextLink". SharePoint with odata=nometadata names
            // it "odata.nextLink", which is the key read in FetchFlatPageAsync.
            url = Text(doc.RootElement, "@odata.nextLink");
        }
        return sites;
    }

    public async Task<RecycleBinFlatPage> FetchFlatPageAsync(
        string siteUrl,
        DateTime? fromUtc,
        DateTime? toUtcExclusive,
        int pageSize,
        string? continuation = null,
        CancellationToken ct = default)
    {
        // A continuation is the previous page's full next link and is used as is. siteUrl then
        // only chooses the token.
        var url = continuation ?? $"{Api(siteUrl)}/web/recyclebin?$top={pageSize}";
        using var doc = (await SendAsync(HttpMethod.Get, url, await _tokens.GetTokenForResourceAsync(siteUrl, ct), ct))!;
        // The site id can be null when the address is not in the local site list; ToItem takes a
        // null id.
        var siteId = _sites.GetSiteIdByUrl(siteUrl);
        // The date range is applied to each page as it arrives.
        var items = doc.RootElement.GetProperty("value").EnumerateArray()
            .Select(e => ToItem(e, siteId, siteUrl))
            .Where(i => (fromUtc is null || i.DeletedDateTime >= fromUtc) && (toUtcExclusive is null || i.DeletedDateTime < toUtcExclusive))
            .ToList();
        // Filtering can leave a page empty while more pages remain, so only a missing next link
        // marks the last page. When either bound is set, an item without a DeletedDate compares
        // false and is dropped.
        var next = Text(doc.RootElement, "odata.nextLink");
        return new RecycleBinFlatPage(items, next, next is null, siteId);
    }

    public async Task<PurgeItemsResponse> PurgeItemsAsync(string siteId, IReadOnlyList<string> itemIds, CancellationToken ct = default)
    {
        // An unknown site fails before any request is sent.
        var siteUrl = _sites.GetSiteUrl(siteId)
            ?? throw new InvalidOperationException($"The address of site {siteId} is not known.");
        // One token is fetched for the site and used for every item.
        var token = await _tokens.GetTokenForResourceAsync(siteUrl, ct);
        var results = new List<PurgeItemResult>(itemIds.Count);
        // Items are purged one at a time, and one refusal does not stop the rest. Only
        // HttpRequestException is caught, so cancellation or a token failure propagates and the
        // cache is left as it was.
        foreach (var id in itemIds)
        {
            try
            {
                await SendAsync(HttpMethod.Post, $"{Api(siteUrl)}/web/recyclebin('{id}')/deleteObject", token, ct);
                results.Add(new PurgeItemResult(id, true, null));
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning("Purging recycle-bin item {ItemId} failed: {Error}", id, ex.Message);
                results.Add(new PurgeItemResult(id, false, ex.Message));
            }
        }
        // Only ids that were purged leave the cache; failed items stay listed.
        _cache.Forget(siteId, results.Where(r => r.Success).Select(r => r.ItemId).ToList());
        var failed = results.Where(r => !r.Success).ToList();
        // With 5 ids and 2 refusals this gives 3 succeeded and 2 failed, with the first refusal's
        // message. That message is null when nothing failed.
        return new PurgeItemsResponse(results.Count - failed.Count, failed.Count, failed.FirstOrDefault()?.Error, results);
    }

    public async Task<bool> EmptyRecycleBinAsync(string siteUrl, CancellationToken ct = default)
    {
        try
        {
            // The token is fetched inside the try, but only HttpRequestException turns into false.
            await SendAsync(HttpMethod.Post, $"{Api(siteUrl)}/web/recyclebin/deleteAll", await _tokens.GetTokenForResourceAsync(siteUrl, ct), ct);
            return true;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("Emptying the recycle bin of {SiteUrl} failed: {Error}", siteUrl, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Unlike emptying, a failed restore throws to the caller.
    /// </summary>
    public async Task RestoreItemAsync(string siteUrl, string itemId, CancellationToken ct = default)
        => await SendAsync(HttpMethod.Post, $"{Api(siteUrl)}/web/recyclebin('{itemId}')/restore", await _tokens.GetTokenForResourceAsync(siteUrl, ct), ct);

    /// <summary>
    /// A trailing slash is dropped, so "{site}/" and "{site}" both give "{site}/_api".
    /// </summary>
    private static string Api(string siteUrl) => siteUrl.TrimEnd('/') + "/_api";

    /// <summary>
    /// Sends one request; a refusal throws with the service's own message. Returns the parsed body,
    /// or null when there is none.
    /// </summary>
    private async Task<JsonDocument?> SendAsync(HttpMethod method, string url, string token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.ParseAdd("application/json;odata=nometadata");
        using var resp = await _http.SendAsync(req, ct);
        // The body is read before the status check so a refusal can carry the service's own
        // message.
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(ErrorText(body) ?? $"{(int)resp.StatusCode} {resp.ReasonPhrase}", null, resp.StatusCode);
        // Calls such as deleteObject answer with no body and return null.
        return body.Length == 0 ? null : JsonDocument.Parse(body);
    }

    /// <summary>The message of a SharePoint ("odata.error") or Graph ("error") error body.</summary>
    private static string? ErrorText(string body)
    {
        // A refusal body that is not JSON, such as an HTML page, yields null, and the status text
        // is used instead.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // SharePoint nests the text as {"message":{"value":...}}; Graph has
            // {"error":{"message":...}}.
            if (root.TryGetProperty("odata.error", out var sp)) return Text(sp.GetProperty("message"), "value");
            return root.TryGetProperty("error", out var graph) ? Text(graph, "message") : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A SharePoint REST recycle-bin item as the UI's item; Size arrives as a string.</summary>
    private static RecycleBinItem ToItem(JsonElement e, string? siteId, string siteUrl) => new()
    {
        Id = Text(e, "Id"),
        SiteId = siteId,
        Name = Text(e, "LeafName") ?? Text(e, "Title") ?? "",
        DirName = Text(e, "DirName"),
        ItemType = e.TryGetProperty("ItemType", out var type) ? type.GetInt32() : 0,
        DeletedDateTime = e.TryGetProperty("DeletedDate", out var deleted) ? deleted.GetDateTimeOffset().UtcDateTime : null,
        DeletedBy = Text(e, "DeletedByEmail"),
        DeletedByName = Text(e, "DeletedByName"),
        Size = e.TryGetProperty("Size", out var size) && long.TryParse(size.ToString(), out var bytes) ? bytes : null,
        SiteUrl = siteUrl,
        // A deleted item has no address of its own; SharePoint shows it on the site's bin page.
        WebUrl = siteUrl.TrimEnd('/') + "/_layouts/15/RecycleBin.aspx",
    };

    /// <summary>
    /// A missing property, or one that is not a JSON string (a number or null), gives null.
    /// </summary>
    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
