// Stand-in for Microsoft 365, not the real service: SharePoint REST on the tenant's SharePoint
// host (a site's recycle bin and search) and the upload-session and thumbnail URLs that Graph
// hands out, computed from and applied to the tenant folder.
using System.Text.Json.Nodes;

namespace M365StandIn;

public sealed class SharePoint(Tenant tenant, Graph graph)
{
    /// <summary>Upload-session and thumbnail URLs need no token: the URL itself is the grant, as in SharePoint.</summary>
    public static bool IsOpen(string path) => path.StartsWith("_api/v2.0/drives/");

    public Reply Handle(Req r)
    {
        if (IsOpen(r.Path)) return Transfer(r);
        var s = r.Path.Split('/');
        if (s.Length < 4 || s[0] != "sites" || s[2] != "_api") throw new ApiError(404, "-1, Microsoft.SharePoint.Client.ResourceNotFoundException", "Not found.");
        var site = tenant.SiteByName(s[1]);
        var rest = string.Join('/', s[3..]);
        if (rest == "search/postquery" && r.Method == "POST") return Shape(r, "postquery", Search(r.JsonBody));
        if (!(rest.StartsWith("web/recyclebin", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("site/recyclebin", StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(404, "-1, Microsoft.SharePoint.Client.ResourceNotFoundException", $"Cannot find resource for the request {rest}.");
        var bin = rest[(rest.IndexOf('/') + 1)..][10..];  // after "recyclebin"
        if (bin.Length == 0 && r.Method == "GET")
        {
            var top = int.TryParse(r.Q("$top"), out var t) && t > 0 ? t : 100;
            var skip = int.TryParse(r.Q("$skiptoken"), out var k) ? k : 0;
            var items = tenant.RecycleBin(site).Skip(skip).Take(top + 1).Select(BinJson).ToList();
            var page = new JsonObject { ["value"] = new JsonArray(items.Take(top).ToArray()) };
            if (items.Count > top) page["odata.nextLink"] = r.Link("$skiptoken", (skip + top).ToString());
            return Shape(r, null, page);
        }
        if (bin == "/deleteAll" && r.Method == "POST")
        {
            foreach (var item in tenant.RecycleBin(site).ToList()) tenant.Purge(item);
            return Reply.NoContent;
        }
        if (bin.StartsWith("('") && bin.IndexOf("')") is var end and > 0)
        {
            var item = tenant.RecycledItem(site, bin[2..end]);
            switch (r.Method, bin[(end + 2)..])
            {
                case ("GET", ""): return Shape(r, null, (JsonObject)BinJson(item));
                case ("POST", "/restore"): tenant.Restore(item); return Reply.NoContent;
                case ("POST", "/deleteObject"): tenant.Purge(item); return Reply.NoContent;
            }
        }
        throw new ApiError(400, "-1, Microsoft.SharePoint.Client.InvalidClientQueryException", "The recycle bin request is not supported.");
    }

    /// <summary>A recycle-bin item in the SharePoint REST shape (ItemType 1 file, 5 folder; first stage).</summary>
    private JsonNode BinJson(Tenant.Recycled x)
    {
        var folder = Directory.Exists(x.Content);
        var dir = $"sites/{x.Library.Site}/{x.Library.Key(Tenant.ParentOf(x.Path))[(x.Library.Site.Length + 1)..]}";
        var size = folder ? Directory.EnumerateFiles(x.Content, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : new FileInfo(x.Content).Length;
        return new JsonObject
        {
            ["Id"] = x.Id, ["Title"] = Tenant.NameOf(x.Path), ["LeafName"] = Tenant.NameOf(x.Path),
            ["LeafNamePath"] = new JsonObject { ["DecodedUrl"] = Tenant.NameOf(x.Path) },
            ["DirName"] = dir, ["DirNamePath"] = new JsonObject { ["DecodedUrl"] = dir },
            ["ItemType"] = folder ? 5 : 1, ["ItemState"] = 1, ["Size"] = size.ToString(),
            ["DeletedDate"] = Tenant.Time(x.Deleted), ["DeletedDateLocalFormatted"] = x.Deleted.ToString("g"),
            ["DeletedByName"] = x.DeletedBy.DisplayName, ["DeletedByEmail"] = x.DeletedBy.Upn,
            ["AuthorName"] = tenant.Owner.DisplayName, ["AuthorEmail"] = tenant.Owner.Upn,
        };
    }

    /// <summary>
    /// Search over every file and folder of the tenant. The query is read as AND-joined parts, each
    /// an OR of "Property:value" or "Property&gt;number" restrictions or a word of the name.
    /// Rows are sorted by DocId and hold the requested properties.
    /// </summary>
    private JsonObject Search(JsonObject body)
    {
        var request = body["request"] ?? body;
        var query = (string?)request["Querytext"] ?? "*";
        var rowLimit = (int?)request["RowLimit"] ?? 10;
        var startRow = (int?)request["StartRow"] ?? 0;
        var select = (request["SelectProperties"]?["results"] ?? request["SelectProperties"]) is JsonArray a
            ? a.Select(p => (string)p!).ToArray() : ["Title", "Path", "DocId", "UniqueId"];
        // Every item of every site is returned whatever the caller may see, and rows come in DocId
        // order; real SharePoint search trims results to items the caller has access to and orders
        // them by relevance rank unless a sort is asked for.
        var hits = tenant.Sites().SelectMany(site => tenant.Libraries(site)).SelectMany(lib => lib.Walk().Select(rel => Row(lib, rel)))
            .Where(row => Matches(query, row)).OrderBy(row => (long)row["DocId"]).ToList();
        var rows = hits.Skip(startRow).Take(rowLimit).Select(row => (JsonNode)new JsonObject
        {
            ["Cells"] = new JsonArray(select.Select(p => (JsonNode)new JsonObject
            {
                ["Key"] = p, ["Value"] = row.TryGetValue(p, out var v) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null,
                ["ValueType"] = row.TryGetValue(p, out var w) && w is long ? "Edm.Int64" : w is bool ? "Edm.Boolean" : "Edm.String",
            }).ToArray()),
        }).ToArray();
        // ElapsedTime is always 0 in this stub, while SharePoint reports how long the query took.
        return new JsonObject
        {
            ["ElapsedTime"] = 0,
            ["PrimaryQueryResult"] = new JsonObject
            {
                ["RelevantResults"] = new JsonObject
                {
                    ["RowCount"] = rows.Length, ["TotalRows"] = hits.Count, ["TotalRowsIncludingDuplicates"] = hits.Count,
                    ["Table"] = new JsonObject { ["Rows"] = new JsonArray(rows) },
                },
            },
        };
    }

    /// <summary>The managed properties of one item; "viewable by" follows from its grants (anonymous links, users outside the tenant).</summary>
    private Dictionary<string, object> Row(Library lib, string rel)
    {
        var (_, grants) = tenant.Grants(lib, rel);
        var anonymous = grants.Any(g => (string?)g!["link"] == "anonymous");
        var external = anonymous || grants.Any(g => (string?)g!["user"] is { } u && tenant.FindUser(u) is null);
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["DocId"] = (long)Tenant.IntOf(lib.Key(rel)), ["UniqueId"] = "{" + Tenant.GuidOf("item:" + lib.Key(rel)) + "}",
            ["Title"] = Tenant.NameOf(rel), ["FileName"] = Tenant.NameOf(rel), ["Path"] = lib.ItemUrl(rel),
            ["SPSiteURL"] = tenant.SiteUrl(lib.Site), ["IsDocument"] = !lib.IsFolder(rel),
            ["ViewableByAnonymousUsers"] = anonymous, ["ViewableByExternalUsers"] = external,
        };
    }

    private static bool Matches(string query, Dictionary<string, object> row) =>
        query.Split(" AND ").All(part => part.Trim().Trim('(', ')').Split(" OR ").Any(term => Term(term.Trim(), row)));

    private static bool Term(string term, Dictionary<string, object> row)
    {
        if (term == "*") return true;
        var gt = term.IndexOf('>');
        if (gt > 0) return row.TryGetValue(term[..gt], out var n) && n is long l && l > long.Parse(term[(gt + 1)..]);
        var colon = term.IndexOf(':');
        if (colon < 0) return ((string)row["Title"]).Contains(term.Trim('"'), StringComparison.OrdinalIgnoreCase);
        var value = term[(colon + 1)..].Trim('"').Replace("\"\"", "\"");
        return row.TryGetValue(term[..colon], out var v) && (v is bool b
            ? b == (value is "1" or "true" or "True")
            : string.Equals(Convert.ToString(v), value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>odata=verbose wraps the answer in "d" and every array in "results"; other formats answer plain JSON.</summary>
    private static Reply Shape(Req r, string? name, JsonObject answer)
    {
        if (!r.Headers.Accept.ToString().Contains("odata=verbose")) return Reply.Ok(answer);
        static JsonNode? Wrap(JsonNode? n) => n switch
        {
            JsonArray a => new JsonObject { ["results"] = new JsonArray(a.Select(x => Wrap(x?.DeepClone())).ToArray()) },
            JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, Wrap(kv.Value?.DeepClone())))),
            _ => n,
        };
        var d = name is null && answer["value"] is JsonArray value ? Wrap(value) : name is null ? Wrap(answer) : new JsonObject { [name] = Wrap(answer) };
        return Reply.Ok(new JsonObject { ["d"] = d });
    }

    /// <summary>_api/v2.0/drives/{d}/items/{i}/uploadSession?guid= (chunk PUT, DELETE) and …/thumbnails/0/{size}/content.</summary>
    private Reply Transfer(Req r)
    {
        var s = r.Path.Split('/');
        if (s.Length < 6 || s[4] != "items") throw new ApiError(404, "itemNotFound", "Not found.");
        var lib = tenant.LibraryByDrive(s[3]);
        var rel = lib.RelOf(s[5]);
        var tail = string.Join('/', s[6..]);
        // The size segment is ignored and the original image is sent whole, where Graph returns a
        // scaled image. Files that are not images get 404 here, though Graph also renders
        // thumbnails for other types such as documents.
        if (tail.StartsWith("thumbnails/") && r.Method == "GET" && Graph.MimeType(rel).StartsWith("image/"))
            return new Reply { File = lib.Full(rel), ContentType = Graph.MimeType(rel) };
        if (tail != "uploadSession" || !Guid.TryParse(r.Q("guid"), out var id)) throw new ApiError(404, "itemNotFound", "Not found.");
        var partial = Path.Combine(tenant.Root, "uploads", id.ToString());
        if (!File.Exists(partial)) throw new ApiError(404, "itemNotFound", "The upload session was not found.");
        if (r.Method == "DELETE") { File.Delete(partial); return Reply.NoContent; }
        var range = r.Headers.ContentRange.ToString();   // bytes {from}-{to}/{total}
        var parts = range.StartsWith("bytes ") ? range[6..].Split('-', '/') : [];
        var have = new FileInfo(partial).Length;
        if (r.Method != "PUT" || parts.Length != 3 || long.Parse(parts[0]) != have || long.Parse(parts[1]) - long.Parse(parts[0]) + 1 != r.Body.Length)
            throw new ApiError(416, "invalidRange", $"The uploaded fragment does not fit; next expected range is {have}-.");
        using (var f = new FileStream(partial, FileMode.Append)) f.Write(r.Body);
        if (long.Parse(parts[1]) + 1 < long.Parse(parts[2]))
            return Reply.Ok(new JsonObject
            {
                ["expirationDateTime"] = Tenant.Time(DateTime.UtcNow.AddDays(1)), ["nextExpectedRanges"] = new JsonArray($"{have + r.Body.Length}-"),
            }, 202);
        tenant.SaveVersion(lib, rel);
        File.Move(partial, lib.Full(rel), overwrite: true);
        return Reply.Ok(graph.ItemJson(lib, rel), 201);
    }

    public static Reply Error(ApiError e) => Reply.Ok(new JsonObject
    {
        ["odata.error"] = new JsonObject { ["code"] = e.Code, ["message"] = new JsonObject { ["lang"] = "en-US", ["value"] = e.Message } },
    }, e.Status);
}
