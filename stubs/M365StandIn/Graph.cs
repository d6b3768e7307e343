// Stand-in for Microsoft 365, not the real service: the Microsoft Graph v1.0 and beta routes the
// app calls, each answer computed from the tenant folder, each change made to it.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace M365StandIn;

public sealed class Graph(Tenant tenant)
{
    private static readonly FileExtensionContentTypeProvider MimeTypes = new();

    /// <summary>Path without the "v1.0/" or "beta/" prefix; the caller is signed in.</summary>
    public Reply Handle(Req r)
    {
        var p = r.Path;
        var s = p.Split('/');
        return (r.Method, s[0]) switch
        {
            ("GET", "me") => r.Caller!.User is { } me ? Reply.Ok(UserJson(me))
                : throw new ApiError(400, "BadRequest", "/me request is only valid with delegated authentication flow."),
            ("GET", "users") => Page(r, tenant.Users.Select(UserJson), 100),
            ("GET", "subscribedSkus") => Reply.Ok(new JsonObject { ["value"] = new JsonArray(tenant.Skus.Select(SkuJson).ToArray()) }),
            ("POST", "$batch") => Batch(r),
            ("GET", "reports") when s.Length == 2 && s[1].StartsWith("getSharePointSiteUsageDetail(") => Page(r, tenant.Sites().Select(UsageJson), 200),
            (_, "sites") => Sites(r, s),
            (_, "drives") when s.Length >= 2 => Drives(r, p[(7 + s[1].Length)..].TrimStart('/'), tenant.LibraryByDrive(s[1])),
            _ => throw new ApiError(400, "BadRequest", $"Resource not found for the segment '{s[0]}'."),
        };
    }

    private Reply Sites(Req r, string[] s)
    {
        if (s.Length == 1 && r.Method == "GET")
        {
            var q = (r.Q("search") ?? "*").Trim('"');
            // The search only matches a substring of the site name, ignoring case, whereas Graph
            // runs a full search.
            return Page(r, tenant.Sites().Where(x => q == "*" || x.Contains(q, StringComparison.OrdinalIgnoreCase)).Select(SiteJson), 200);
        }
        var site = tenant.SiteById(s[1]);
        return (r.Method, s.Length > 2 ? s[2] : "", s.Length > 3 ? s[3] : null, s.Length > 4 ? s[4] : "") switch
        {
            ("GET", "", null, _) => Reply.Ok(SiteJson(site)),
            ("GET", "lists", null, _) => Page(r, tenant.Libraries(site).Select(ListJson), 200),
            ("POST", "lists", null, _) => CreateLibrary(site, r.JsonBody),
            ("GET", "lists", { } l, "") => Reply.Ok(ListJson(tenant.LibraryByList(site, l))),
            ("GET", "lists", { } l, "drive") => Reply.Ok(DriveJson(tenant.LibraryByList(site, l))),
            ("GET", "lists", { } l, "columns") => Page(r, Columns(tenant.LibraryByList(site, l)), 200),
            ("GET", "lists", { } l, "items") => ListItems(r, tenant.LibraryByList(site, l)),
            _ => throw new ApiError(400, "BadRequest", "Unsupported site request."),
        };
    }

    private Reply CreateLibrary(string site, JsonObject body)
    {
        var name = (string?)body["displayName"] ?? throw new ApiError(400, "invalidRequest", "displayName is required.");
        if ((string?)body["list"]?["template"] != "documentLibrary")
            throw new ApiError(400, "invalidRequest", "Only document libraries can be created here.");
        CheckName(name);
        if (tenant.Libraries(site).Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, "nameAlreadyExists", "A list, survey, discussion board, or document library with the specified title already exists.");
        Directory.CreateDirectory(Path.Combine(tenant.SitesDir, site, name));
        return Reply.Ok(ListJson(new Library(tenant, site, name)), 201);
    }

    /// <summary>drives/{id}/...: the drive, or an item by "root", "root:/path:" or "items/{id}", then what follows it.</summary>
    private Reply Drives(Req r, string rest, Library lib)
    {
        string rel, tail;
        if (rest.Length == 0) return r.Method == "GET" ? Reply.Ok(DriveJson(lib)) : throw new ApiError(405, "invalidRequest", "Method not allowed.");
        if (rest.StartsWith("root:"))
        {
            var body = rest[5..];
            var end = body.IndexOf(':');
            rel = (end < 0 ? body : body[..end]).Trim('/');
            tail = end < 0 ? "" : body[(end + 1)..].Trim('/');
            if (!Tenant.IsSafe(rel) || !lib.Exists(rel)) throw new ApiError(404, "itemNotFound", "The resource could not be found.");
        }
        else if (rest == "root" || rest.StartsWith("root/")) (rel, tail) = ("", rest[4..].TrimStart('/'));
        else if (rest.StartsWith("items/"))
        {
            var seg = rest[6..];
            var slash = seg.IndexOf('/');
            rel = lib.RelOf(slash < 0 ? seg : seg[..slash]);
            tail = slash < 0 ? "" : seg[(slash + 1)..];
        }
        else (rel, tail) = ("", rest);

        return (r.Method, tail) switch
        {
            ("GET", "") => Reply.Ok(ItemJson(lib, rel)),
            ("PATCH", "") => Update(lib, rel, r.JsonBody),
            ("DELETE", "") => rel.Length == 0 ? throw new ApiError(403, "accessDenied", "The root cannot be deleted.")
                : Done(() => tenant.Recycle(lib, rel, r.Caller!.User ?? tenant.Owner)),
            ("GET", "children") => Children(r, lib, rel),
            ("POST", "children") => CreateChild(lib, rel, r.JsonBody),
            ("GET", "content") => lib.IsFolder(rel) ? throw new ApiError(400, "invalidRequest", "A folder has no content.")
                : new Reply { File = lib.Full(rel), ContentType = MimeType(rel) },
            ("PUT", "content") => PutContent(lib, rel, r.Body),
            ("POST", "createUploadSession") => UploadSession(lib, rel),
            ("GET", "thumbnails") => Reply.Ok(new JsonObject { ["value"] = Thumbnails(lib, rel) }),
            ("GET", "permissions") => Reply.Ok(new JsonObject { ["value"] = Permissions(lib, rel) }),
            ("DELETE", _) when tail.StartsWith("permissions/") => Done(() => tenant.RemoveGrant(lib, rel, tail[12..])),
            ("GET", "versions") => Reply.Ok(new JsonObject { ["value"] = Versions(lib, rel) }),
            ("GET", "activities") => Page(r, Activities(lib, rel), 20),
            ("GET", "listItem/fields") => Reply.Ok(FieldsJson(lib, rel)),
            ("PATCH", "listItem/fields") => SetFields(lib, rel, r.JsonBody),
            ("GET", "delta") => Delta(r, lib),
            ("GET", _) when tail.StartsWith("search(q='") => Reply.Ok(new JsonObject
            {
                ["value"] = new JsonArray(lib.Walk(rel).Where(x => Tenant.NameOf(x).Contains(tail[10..^2].Replace("''", "'"), StringComparison.OrdinalIgnoreCase))
                    .Select(x => (JsonNode)ItemJson(lib, x)).ToArray()),
            }),
            _ => throw new ApiError(400, "BadRequest", $"Unsupported drive request '{r.Method} {tail}'."),
        };
    }

    private static Reply Done(Action change) { change(); return Reply.NoContent; }

    // ---- items ------------------------------------------------------------------------------

    private static void CheckName(string name)
    {
        if (name.Trim().Length == 0 || name is "." or ".." || name.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            throw new ApiError(400, "invalidRequest", $"The name '{name}' contains characters that are not allowed.");
    }

    /// <summary>The child of a folder with this name, compared without case as SharePoint does.</summary>
    private static string? FindChild(Library lib, string folder, string name) =>
        Tenant.Children(lib.Full(folder)).FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

    private Reply Children(Req r, Library lib, string rel)
    {
        if (!lib.IsFolder(rel)) throw new ApiError(400, "invalidRequest", "The item is not a folder.");
        var names = Tenant.Children(lib.Full(rel));
        var filter = r.Q("$filter");
        if (filter is not null)
        {
            if (!filter.StartsWith("name eq '") || !filter.EndsWith('\'')) throw new ApiError(400, "invalidRequest", "Only $filter=name eq '...' is supported.");
            var name = filter[9..^1].Replace("''", "'");
            names = names.Where(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
        // Only a trailing " desc" has any effect, and it just reverses the listing; the property
        // named in $orderby is ignored, whereas Graph sorts by that property.
        if (r.Q("$orderby") is { } order && order.EndsWith(" desc")) names = names.Reverse();
        return Page(r, names.Select(n => ItemJson(lib, Tenant.Join(rel, n))), 200);
    }

    private Reply CreateChild(Library lib, string rel, JsonObject body)
    {
        if (!lib.IsFolder(rel)) throw new ApiError(400, "invalidRequest", "The parent is not a folder.");
        var name = (string?)body["name"] ?? throw new ApiError(400, "invalidRequest", "name is required.");
        CheckName(name);
        var folder = body["folder"] is not null;
        var existing = FindChild(lib, rel, name);
        if (existing is not null)
        {
            var behavior = (string?)body["@microsoft.graph.conflictBehavior"] ?? "fail";
            var at = Tenant.Join(rel, existing);
            if (behavior == "rename")
            {
                var (stem, ext) = (Path.GetFileNameWithoutExtension(name), Path.GetExtension(name));
                name = Enumerable.Range(1, int.MaxValue).Select(i => $"{stem} {i}{ext}").First(n => FindChild(lib, rel, n) is null);
            }
            else if (behavior == "replace" && folder == lib.IsFolder(at))
            {
                if (!folder)
                {
                    tenant.SaveVersion(lib, at);
                    File.WriteAllBytes(lib.Full(at), []);
                }
                return Reply.Ok(ItemJson(lib, at));
            }
            else throw new ApiError(409, "nameAlreadyExists", "The specified item name already exists.");
        }
        var created = Tenant.Join(rel, name);
        if (folder) Directory.CreateDirectory(lib.Full(created)); else File.WriteAllBytes(lib.Full(created), []);
        return Reply.Ok(ItemJson(lib, created), 201);
    }

    private Reply PutContent(Library lib, string rel, byte[] body)
    {
        if (lib.IsFolder(rel)) throw new ApiError(400, "invalidRequest", "Content cannot be written to a folder.");
        tenant.SaveVersion(lib, rel);
        File.WriteAllBytes(lib.Full(rel), body);
        return Reply.Ok(ItemJson(lib, rel));
    }

    /// <summary>PATCH: rename through "name", move through "parentReference" (id and driveId).</summary>
    private Reply Update(Library lib, string rel, JsonObject body)
    {
        if (rel.Length == 0) throw new ApiError(400, "invalidRequest", "The root cannot be renamed or moved.");
        var name = (string?)body["name"] ?? Tenant.NameOf(rel);
        CheckName(name);
        var (to, parent) = (lib, Tenant.ParentOf(rel));
        if (body["parentReference"] is JsonObject pr)
        {
            if ((string?)pr["driveId"] is { Length: > 0 } driveId) to = tenant.LibraryByDrive(driveId);
            if ((string?)pr["id"] is { Length: > 0 } parentId) parent = to.RelOf(parentId);
            if (!to.IsFolder(parent)) throw new ApiError(400, "invalidRequest", "The target is not a folder.");
        }
        var target = Tenant.Join(parent, name);
        var same = to.DriveId == lib.DriveId;
        if (same && target == rel) return Reply.Ok(ItemJson(lib, rel));
        if (same && target.StartsWith(rel + "/")) throw new ApiError(400, "invalidRequest", "A folder cannot be moved into itself.");
        var existing = FindChild(to, parent, name);
        if (existing is not null && !(same && Tenant.Join(parent, existing) == rel))
            throw new ApiError(409, "nameAlreadyExists", "The specified item name already exists.");
        tenant.Move(lib, rel, to, target);
        return Reply.Ok(ItemJson(to, target));
    }

    private Reply UploadSession(Library lib, string rel)
    {
        if (lib.IsFolder(rel)) throw new ApiError(400, "invalidRequest", "An upload session needs a file.");
        var id = Guid.NewGuid().ToString();
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(tenant.Root, "uploads")).FullName, id), []);
        return Reply.Ok(new JsonObject
        {
            ["uploadUrl"] = $"https://{tenant.SharePointHost}/_api/v2.0/drives/{lib.DriveId}/items/{Library.ItemId(rel)}/uploadSession?guid={id}",
            ["expirationDateTime"] = Tenant.Time(DateTime.UtcNow.AddDays(1)),
            ["nextExpectedRanges"] = new JsonArray("0-"),
        });
    }

    public static string MimeType(string rel) => MimeTypes.TryGetContentType(rel, out var t) ? t : "application/octet-stream";

    public JsonObject ItemJson(Library lib, string rel)
    {
        var full = lib.Full(rel);
        var folder = lib.IsFolder(rel);
        FileSystemInfo info = folder ? new DirectoryInfo(full) : new FileInfo(full);
        // createdBy and lastModifiedBy always name the tenant owner, whereas Graph reports the
        // user who actually made the change.
        var item = new JsonObject
        {
            ["id"] = Library.ItemId(rel),
            ["name"] = rel.Length == 0 ? "root" : Tenant.NameOf(rel),
            ["size"] = lib.Size(rel),
            ["createdDateTime"] = Tenant.Time(info.CreationTimeUtc < info.LastWriteTimeUtc ? info.CreationTimeUtc : info.LastWriteTimeUtc),
            ["lastModifiedDateTime"] = Tenant.Time(info.LastWriteTimeUtc),
            ["webUrl"] = lib.ItemUrl(rel),
            ["createdBy"] = Identity(tenant.Owner),
            ["lastModifiedBy"] = Identity(tenant.Owner),
            ["parentReference"] = rel.Length == 0
                ? new JsonObject { ["driveId"] = lib.DriveId, ["driveType"] = "documentLibrary" }
                : new JsonObject
                {
                    ["driveId"] = lib.DriveId, ["driveType"] = "documentLibrary", ["id"] = Library.ItemId(Tenant.ParentOf(rel)),
                    ["path"] = $"/drives/{lib.DriveId}/root:" + (Tenant.ParentOf(rel) is { Length: > 0 } parent ? "/" + parent : ""),
                    ["siteId"] = tenant.SiteGuid(lib.Site),
                },
            ["sharepointIds"] = new JsonObject
            {
                ["listId"] = lib.ListId, ["listItemId"] = ListItemId(lib, rel).ToString(),
                ["listItemUniqueId"] = Tenant.GuidOf("item:" + lib.Key(rel)).ToString(),
                ["siteId"] = tenant.SiteGuid(lib.Site), ["siteUrl"] = tenant.SiteUrl(lib.Site),
            },
        };
        if (folder) item["folder"] = new JsonObject { ["childCount"] = Tenant.Children(full).Count() };
        else item["file"] = new JsonObject
        {
            ["mimeType"] = MimeType(rel), ["hashes"] = new JsonObject { ["quickXorHash"] = Tenant.QuickXorHash(full) },
        };
        if (rel.Length == 0) item["root"] = new JsonObject();
        return item;
    }

    private static int ListItemId(Library lib, string rel) => Tenant.IntOf(lib.Key(rel));

    private static JsonObject Identity(TenantUser u) =>
        new() { ["user"] = new JsonObject { ["id"] = u.Id, ["displayName"] = u.DisplayName, ["email"] = u.Upn } };

    // ---- item facets ------------------------------------------------------------------------

    /// <summary>Image files are their own thumbnails; other items have none.</summary>
    private JsonArray Thumbnails(Library lib, string rel)
    {
        if (lib.IsFolder(rel) || !MimeType(rel).StartsWith("image/")) return new JsonArray();
        var set = new JsonObject { ["id"] = "0" };
        foreach (var size in new[] { "small", "medium", "large" })
            set[size] = new JsonObject
            {
                ["url"] = $"https://{tenant.SharePointHost}/_api/v2.0/drives/{lib.DriveId}/items/{Library.ItemId(rel)}/thumbnails/0/{size}/content",
            };
        return new JsonArray(set);
    }

    private JsonArray Permissions(Library lib, string rel)
    {
        var (owner, grants) = tenant.Grants(lib, rel);
        return new JsonArray(grants.Select(g =>
        {
            var id = Tenant.PermissionId(g!);
            var o = new JsonObject { ["id"] = id, ["roles"] = g!["roles"]?.DeepClone() ?? new JsonArray("read") };
            if ((string?)g["link"] is { } scope)
                o["link"] = new JsonObject { ["scope"] = scope, ["type"] = (string?)g["type"] ?? "view", ["webUrl"] = $"{lib.ItemUrl(owner)}?share={id}" };
            else if ((string?)g["group"] is { } group)
                o["grantedToV2"] = new JsonObject { ["group"] = new JsonObject { ["id"] = Tenant.GuidOf("group:" + group).ToString(), ["displayName"] = group } };
            else if ((string?)g["user"] is { } upn)
                o["grantedToV2"] = tenant.FindUser(upn) is { } u ? Identity(u)
                    : new JsonObject { ["siteUser"] = new JsonObject { ["id"] = Tenant.IntOf(upn).ToString(), ["displayName"] = upn, ["loginName"] = upn } };
            if ((string?)g["expires"] is { } expires) o["expirationDateTime"] = expires;
            if (owner != rel) o["inheritedFrom"] = new JsonObject { ["driveId"] = lib.DriveId, ["id"] = Library.ItemId(owner) };
            return (JsonNode)o;
        }).ToArray());
    }

    /// <summary>The current content first, then the kept older contents, newest first.</summary>
    private JsonArray Versions(Library lib, string rel)
    {
        if (lib.IsFolder(rel)) throw new ApiError(400, "invalidRequest", "Folders have no versions.");
        var older = tenant.Versions(lib, rel);
        var list = new List<JsonNode> { VersionJson(older.Count + 1, new FileInfo(lib.Full(rel))) };
        list.AddRange(older.Select((f, i) => (JsonNode)VersionJson(i + 1, f)).Reverse());
        return new JsonArray(list.ToArray());
    }

    private JsonObject VersionJson(int n, FileInfo f) => new()
    {
        ["id"] = $"{n}.0", ["size"] = f.Length, ["lastModifiedDateTime"] = Tenant.Time(f.LastWriteTimeUtc), ["lastModifiedBy"] = Identity(tenant.Owner),
    };

    /// <summary>Creation, then an edit for each kept version and the current content, newest first.</summary>
    private IEnumerable<JsonObject> Activities(Library lib, string rel)
    {
        FileSystemInfo info = lib.IsFolder(rel) ? new DirectoryInfo(lib.Full(rel)) : new FileInfo(lib.Full(rel));
        var created = info.CreationTimeUtc < info.LastWriteTimeUtc ? info.CreationTimeUtc : info.LastWriteTimeUtc;
        var edits = lib.IsFolder(rel) ? [] : tenant.Versions(lib, rel).Select(f => f.LastWriteTimeUtc).Append(info.LastWriteTimeUtc);
        return edits.Where(t => t > created.AddSeconds(1)).Select(t => ("edit", t)).Append(("create", created)).OrderByDescending(a => a.Item2)
            .Select(a => new JsonObject
            {
                ["id"] = Tenant.Hex(a.Item1 + a.Item2.Ticks), ["action"] = new JsonObject { [a.Item1] = new JsonObject() },
                ["actor"] = Identity(tenant.Owner), ["times"] = new JsonObject { ["recordedDateTime"] = Tenant.Time(a.Item2) },
            });
    }

    // ---- list columns, items and fields -----------------------------------------------------

    private static readonly string[] ReadOnlyColumns = ["ID", "id", "Created", "Modified", "Author", "Editor", "ContentType", "FileRef", "FileLeafRef"];

    private IEnumerable<JsonObject> Columns(Library lib)
    {
        JsonObject Column(string name, string display, string type, bool readOnly) => new()
        {
            ["id"] = Tenant.GuidOf("column:" + name).ToString(), ["name"] = name, ["displayName"] = display, ["type"] = type,
            [type] = new JsonObject(), ["readOnly"] = readOnly, ["hidden"] = false, ["required"] = false,
        };
        return new[]
        {
            Column("Title", "Title", "text", false), Column("FileLeafRef", "Name", "text", false),
            Column("ContentType", "Content Type", "contentType", true), Column("Created", "Created", "dateTime", true),
            Column("Modified", "Modified", "dateTime", true), Column("Author", "Created By", "user", true),
            Column("Editor", "Modified By", "user", true),
        }.Concat(tenant.CustomColumns(lib).Select(c => Column(c, c, "text", false)));
    }

    private JsonObject FieldsJson(Library lib, string rel)
    {
        var item = ItemJson(lib, rel);
        var fields = new JsonObject
        {
            ["id"] = ListItemId(lib, rel).ToString(), ["FileLeafRef"] = item["name"]!.DeepClone(),
            ["ContentType"] = lib.IsFolder(rel) ? "Folder" : "Document",
            ["Created"] = item["createdDateTime"]!.DeepClone(), ["Modified"] = item["lastModifiedDateTime"]!.DeepClone(),
        };
        foreach (var (k, v) in tenant.Fields(lib, rel)) fields[k] = v?.DeepClone();
        return fields;
    }

    private Reply SetFields(Library lib, string rel, JsonObject values)
    {
        if (values.FirstOrDefault(kv => ReadOnlyColumns.Contains(kv.Key)) is { Key: { } ro })
            throw new ApiError(400, "invalidRequest", $"Field '{ro}' is read-only.");
        tenant.SetFields(lib, rel, values);
        return Reply.Ok(FieldsJson(lib, rel));
    }

    private Reply ListItems(Req r, Library lib) => Page(r, lib.Walk().Select(rel =>
    {
        var item = ItemJson(lib, rel);
        return new JsonObject
        {
            ["id"] = ListItemId(lib, rel).ToString(), ["webUrl"] = item["webUrl"]!.DeepClone(),
            ["createdDateTime"] = item["createdDateTime"]!.DeepClone(), ["lastModifiedDateTime"] = item["lastModifiedDateTime"]!.DeepClone(),
            ["contentType"] = new JsonObject { ["name"] = lib.IsFolder(rel) ? "Folder" : "Document" },
            ["fields"] = FieldsJson(lib, rel), ["driveItem"] = new JsonObject { ["id"] = item["id"]!.DeepClone() },
        };
    }), 200);

    // ---- delta ------------------------------------------------------------------------------

    /// <summary>
    /// token: absent (everything), "latest" (nothing, only the link), a time, or the ticks a delta
    /// link carries. Items written since, subtrees moved or restored in since (journal.log), and
    /// ids gone since (with "deleted" and "@removed").
    /// </summary>
    private Reply Delta(Req r, Library lib)
    {
        var token = r.Q("token");
        var skip = r.Q("$skiptoken")?.Split('.');
        var asOf = skip is { Length: 2 } ? long.Parse(skip[1]) : DateTime.UtcNow.Ticks;
        var offset = skip is { Length: 2 } ? int.Parse(skip[0]) : 0;
        long? since = token switch
        {
            null => null,
            "latest" => asOf,
            _ when long.TryParse(token, out var ticks) => ticks,
            _ => DateTime.Parse(token, null, System.Globalization.DateTimeStyles.AdjustToUniversal).Ticks,
        };
        IEnumerable<JsonObject> all;
        if (since is null) all = lib.Walk().Prepend("").Select(rel => ItemJson(lib, rel));
        else
        {
            var journal = tenant.JournalSince(lib.DriveId, since.Value).Where(j => j.Ticks <= asOf).ToList();
            var arrived = journal.Where(j => j.Kind == '+').Select(j => j.Value).ToList();
            var changed = lib.Walk().Prepend("").Where(rel =>
                (lib.IsFolder(rel) ? Directory.GetLastWriteTimeUtc(lib.Full(rel)) : File.GetLastWriteTimeUtc(lib.Full(rel))).Ticks > since
                || arrived.Any(a => rel == a || rel.StartsWith(a + "/")));
            var gone = journal.Where(j => j.Kind == '-').Select(j => j.Value).Distinct()
                .Where(id => Tenant.Unhex(id[2..]) is not { } rel || !lib.Exists(rel));
            all = changed.Select(rel => ItemJson(lib, rel)).Concat(gone.Select(id => new JsonObject
            {
                ["id"] = id, ["deleted"] = new JsonObject { ["state"] = "deleted" },
                ["@removed"] = new JsonObject { ["reason"] = "deleted" },
                ["parentReference"] = new JsonObject { ["driveId"] = lib.DriveId },
            }));
        }
        var top = int.TryParse(r.Q("$top"), out var t) && t > 0 ? t : 200;
        var page = token == "latest" ? [] : all.Skip(offset).Take(top + 1).ToList();
        var o = new JsonObject { ["value"] = new JsonArray(page.Take(top).Select(n => (JsonNode)n).ToArray()) };
        if (page.Count > top) o["@odata.nextLink"] = r.Link("$skiptoken", $"{offset + top}.{asOf}");
        else o["@odata.deltaLink"] = $"{r.Origin}{r.RawPath}?token={asOf}";
        return Reply.Ok(o);
    }

    // ---- tenant, sites and drives -----------------------------------------------------------

    private JsonObject UserJson(TenantUser u) => new()
    {
        ["id"] = u.Id, ["displayName"] = u.DisplayName, ["userPrincipalName"] = u.Upn, ["mail"] = u.Upn,
        ["assignedLicenses"] = new JsonArray(u.Licenses.Select(l => (JsonNode)new JsonObject
        {
            ["skuId"] = (string?)tenant.Skus.FirstOrDefault(k => (string?)k!["skuPartNumber"] == l || (string?)k["skuId"] == l)?["skuId"] ?? l,
            ["disabledPlans"] = new JsonArray(),
        }).ToArray()),
        ["signInActivity"] = new JsonObject { ["lastSignInDateTime"] = tenant.LastSignIn(u) is { } at ? Tenant.Time(at) : null },
    };

    /// <summary>tenant.json skus: skuId, skuPartNumber and prepaid enabled/suspended/warning units; consumed units count the users holding it.</summary>
    private JsonNode SkuJson(JsonNode? k) => new JsonObject
    {
        ["id"] = $"{tenant.TenantId}_{k!["skuId"]}", ["skuId"] = k["skuId"]!.DeepClone(), ["skuPartNumber"] = k["skuPartNumber"]!.DeepClone(),
        ["appliesTo"] = "User", ["capabilityStatus"] = "Enabled",
        ["consumedUnits"] = tenant.Users.Count(u => u.Licenses.Contains((string?)k["skuPartNumber"]) || u.Licenses.Contains((string?)k["skuId"])),
        ["prepaidUnits"] = new JsonObject
        {
            ["enabled"] = (int?)k["enabled"] ?? 0, ["suspended"] = (int?)k["suspended"] ?? 0, ["warning"] = (int?)k["warning"] ?? 0, ["lockedOut"] = 0,
        },
    };

    private JsonObject SiteJson(string site) => new()
    {
        ["id"] = tenant.SiteId(site), ["name"] = site, ["displayName"] = site, ["webUrl"] = tenant.SiteUrl(site),
        ["createdDateTime"] = Tenant.Time(Directory.GetCreationTimeUtc(Path.Combine(tenant.SitesDir, site))),
        ["siteCollection"] = new JsonObject { ["hostname"] = tenant.SharePointHost },
    };

    private JsonNode ListJson(Library l) => new JsonObject
    {
        ["id"] = l.ListId, ["name"] = l.Name, ["displayName"] = l.Name, ["webUrl"] = l.WebUrl,
        ["createdDateTime"] = Tenant.Time(Directory.GetCreationTimeUtc(l.Dir)), ["lastModifiedDateTime"] = Tenant.Time(Directory.GetLastWriteTimeUtc(l.Dir)),
        ["list"] = new JsonObject { ["template"] = "documentLibrary", ["hidden"] = false },
        ["parentReference"] = new JsonObject { ["siteId"] = tenant.SiteId(l.Site) },
    };

    private JsonObject DriveJson(Library l)
    {
        var used = l.Size("");
        var deleted = tenant.RecycleBin(l.Site).Where(x => x.Library.Name == l.Name)
            .Sum(x => Directory.Exists(x.Content) ? Directory.EnumerateFiles(x.Content, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : new FileInfo(x.Content).Length);
        // The quota state is always "normal". Graph changes it as remaining space runs low.
        return new JsonObject
        {
            ["id"] = l.DriveId, ["name"] = l.Name, ["driveType"] = "documentLibrary", ["webUrl"] = l.WebUrl,
            ["createdDateTime"] = Tenant.Time(Directory.GetCreationTimeUtc(l.Dir)), ["lastModifiedDateTime"] = Tenant.Time(Directory.GetLastWriteTimeUtc(l.Dir)),
            ["owner"] = Identity(tenant.Owner),
            ["quota"] = new JsonObject
            {
                ["total"] = tenant.StorageBytes, ["used"] = used, ["deleted"] = deleted, ["remaining"] = tenant.StorageBytes - used - deleted, ["state"] = "normal",
            },
        };
    }

    /// <summary>One usage row per site: its files and their bytes, and the day of its latest change.</summary>
    private JsonObject UsageJson(string site)
    {
        var files = tenant.Libraries(site).SelectMany(l => l.Walk().Where(rel => !l.IsFolder(rel)).Select(rel => new FileInfo(l.Full(rel)))).ToList();
        var last = files.Select(f => f.LastWriteTimeUtc).DefaultIfEmpty(Directory.GetLastWriteTimeUtc(Path.Combine(tenant.SitesDir, site))).Max();
        // The report is always JSON with "Report Period" fixed at 180, whatever period the request
        // names. Graph returns CSV by default and reports the requested period.
        return new JsonObject
        {
            ["Report Refresh Date"] = DateTime.UtcNow.ToString("yyyy-MM-dd"), ["Site Id"] = tenant.SiteGuid(site), ["Site URL"] = tenant.SiteUrl(site),
            ["Owner Display Name"] = tenant.Owner.DisplayName, ["Owner Principal Name"] = tenant.Owner.Upn, ["Is Deleted"] = false,
            ["Last Activity Date"] = last.ToString("yyyy-MM-dd"), ["File Count"] = files.Count,
            ["Active File Count"] = files.Count(f => f.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-180)),
            ["Storage Used (Byte)"] = files.Sum(f => f.Length), ["Storage Allocated (Byte)"] = tenant.StorageBytes,
            ["Root Web Template"] = "Team Site", ["Report Period"] = "180",
        };
    }

    // ---- paging and batches -----------------------------------------------------------------

    /// <summary>$top items from $skiptoken on, and a next link while more remain.</summary>
    private static Reply Page(Req r, IEnumerable<JsonNode> all, int defaultTop)
    {
        var top = int.TryParse(r.Q("$top"), out var t) && t > 0 ? t : defaultTop;
        // The skiptoken is a plain item offset, for example 200 after a first page of 200. Graph's
        // skiptokens are opaque strings.
        var skip = int.TryParse(r.Q("$skiptoken"), out var k) ? k : 0;
        var list = all.Skip(skip).Take(top + 1).ToList();
        var o = new JsonObject { ["value"] = new JsonArray(list.Take(top).ToArray()) };
        if (list.Count > top) o["@odata.nextLink"] = r.Link("$skiptoken", (skip + top).ToString());
        return Reply.Ok(o);
    }

    /// <summary>Runs each request of a JSON batch (at most 20) in order.</summary>
    private Reply Batch(Req r)
    {
        var requests = r.JsonBody["requests"]?.AsArray() ?? throw new ApiError(400, "invalidRequest", "requests is required.");
        if (requests.Count > 20) throw new ApiError(400, "invalidRequest", "A batch holds at most 20 requests.");
        var responses = new JsonArray();
        // Requests run strictly in order, and dependsOn is ignored; Graph honours dependsOn. Every
        // response is labelled application/json, even when the reply carries no JSON.
        foreach (var q in requests)
        {
            var body = q!["body"] is { } b ? Encoding.UTF8.GetBytes(b.ToJsonString()) : [];
            var sub = Req.Parse((string)q["method"]!, r.Origin, "/v1.0/" + ((string)q["url"]!).TrimStart('/'), body, r.Headers) with { Caller = r.Caller };
            Reply reply;
            try { reply = Handle(sub with { Path = sub.Path[5..] }); }
            catch (ApiError e) { reply = Error(e); }
            responses.Add(new JsonObject
            {
                ["id"] = q["id"]!.DeepClone(), ["status"] = reply.Status,
                ["headers"] = new JsonObject { ["Content-Type"] = "application/json" }, ["body"] = reply.Json?.DeepClone(),
            });
        }
        return Reply.Ok(new JsonObject { ["responses"] = responses });
    }

    public static Reply Error(ApiError e) => Reply.Ok(new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = e.Code, ["message"] = e.Message,
            ["innerError"] = new JsonObject { ["date"] = Tenant.Time(DateTime.UtcNow), ["request-id"] = Guid.NewGuid().ToString() },
        },
    }, e.Status);
}
