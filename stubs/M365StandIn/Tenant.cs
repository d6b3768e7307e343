// Stand-in for Microsoft 365, not the real service: the tenant folder on disk that every answer
// is computed from (users in tenant.json, a folder per site and per library, deleted items in
// recycle/, older file versions in versions/, grants in permissions.json, column values in
// fields.json, and journal.log for what delta must report as moved or removed).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace M365StandIn;

/// <summary>An error answered to the caller with its HTTP status and service error code.</summary>
public sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>A user of the tenant, declared in tenant.json.</summary>
public sealed record TenantUser(string Upn, string Password, string DisplayName, string Id, string[] Licenses);

/// <summary>A document library: a folder inside a site folder. Item ids are "01" + hex of the library-relative path.</summary>
public sealed record Library(Tenant Tenant, string Site, string Name)
{
    public string Dir => Path.Combine(Tenant.SitesDir, Site, Name);
    public string DriveId => "b" + Tenant.Hex(Site + "/" + Name);
    public string ListId => Tenant.GuidOf("list:" + Site + "/" + Name).ToString();
    public string WebUrl => Tenant.SiteUrl(Site) + "/" + Uri.EscapeDataString(Name);
    public string Key(string rel) => rel.Length == 0 ? Site + "/" + Name : Site + "/" + Name + "/" + rel;
    public string Full(string rel) => rel.Length == 0 ? Dir : Path.Combine(Dir, rel);
    public bool Exists(string rel) => File.Exists(Full(rel)) || Directory.Exists(Full(rel));
    public bool IsFolder(string rel) => Directory.Exists(Full(rel));
    public string ItemUrl(string rel) => rel.Length == 0 ? WebUrl : WebUrl + "/" + string.Join('/', rel.Split('/').Select(Uri.EscapeDataString));

    public static string ItemId(string rel) => "01" + Tenant.Hex(rel);

    /// <summary>The relative path of an existing item, from its id or "root".</summary>
    public string RelOf(string itemId)
    {
        var rel = itemId == "root" ? "" : itemId.StartsWith("01") ? Tenant.Unhex(itemId[2..]) : null;
        if (rel is null || !Tenant.IsSafe(rel) || !Exists(rel))
            throw new ApiError(404, "itemNotFound", "The resource could not be found.");
        return rel;
    }

    /// <summary>Every item below a folder, parents before children.</summary>
    public IEnumerable<string> Walk(string rel = "")
    {
        if (!IsFolder(rel)) yield break;
        foreach (var name in Tenant.Children(Full(rel)))
        {
            var child = Tenant.Join(rel, name);
            yield return child;
            foreach (var below in Walk(child)) yield return below;
        }
    }

    public long Size(string rel) => IsFolder(rel)
        ? Walk(rel).Where(r => !IsFolder(r)).Sum(r => new FileInfo(Full(r)).Length)
        : new FileInfo(Full(rel)).Length;
}

/// <summary>The stand-in tenant: reads and changes the tenant folder.</summary>
public sealed class Tenant
{
    public Tenant(string root)
    {
        Root = Path.GetFullPath(root);
        var cfg = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "tenant.json")))!;
        TenantId = (string)cfg["tenantId"]!;
        Name = (string)cfg["name"]!;
        StorageBytes = (long?)cfg["storageBytes"] ?? 1L << 40;
        Skus = cfg["skus"]?.AsArray() ?? new JsonArray();
        Apps = cfg["apps"]?.AsArray() ?? new JsonArray();
        Users = (cfg["users"]?.AsArray() ?? new JsonArray()).Select(u => new TenantUser(
            (string)u!["userPrincipalName"]!, (string)u["password"]!, (string?)u["displayName"] ?? (string)u["userPrincipalName"]!,
            GuidOf("user:" + ((string)u["userPrincipalName"]!).ToLowerInvariant()).ToString(),
            u["licenses"]?.AsArray().Select(l => (string)l!).ToArray() ?? [])).ToList();
        if (Users.Count == 0) throw new InvalidOperationException("tenant.json declares no users.");
    }

    public string Root { get; }
    public string TenantId { get; }
    public string Name { get; }
    public long StorageBytes { get; }
    public JsonArray Skus { get; }
    public JsonArray Apps { get; }
    public IReadOnlyList<TenantUser> Users { get; }
    public string Domain => Name + ".onmicrosoft.com";
    public string SharePointHost => Name + ".sharepoint.com";
    public string SitesDir => Path.Combine(Root, "sites");

    /// <summary>Items carry no author on disk: the tenant's first user stands as their author.</summary>
    public TenantUser Owner => Users[0];

    public TenantUser? FindUser(string upnOrId) =>
        Users.FirstOrDefault(u => u.Upn.Equals(upnOrId, StringComparison.OrdinalIgnoreCase) || u.Id == upnOrId);

    // ---- ids --------------------------------------------------------------------------------

    public static string Hex(string s) => Convert.ToHexString(Encoding.UTF8.GetBytes(s));

    public static string? Unhex(string s)
    {
        try { return Encoding.UTF8.GetString(Convert.FromHexString(s)); }
        catch (FormatException) { return null; }
    }

    public static Guid GuidOf(string s) => new(SHA256.HashData(Encoding.UTF8.GetBytes(s)).AsSpan(0, 16));

    /// <summary>A positive integer id (list item id, search DocId) for a key.</summary>
    public static int IntOf(string s) => (BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(s))) & 0x3fffffff) + 1;

    public static bool IsSafe(string rel) => rel.Length == 0
        || rel.Split('/').All(s => s.Length > 0 && s != "." && s != ".." && !s.Contains('\\'));

    public static string Join(string rel, string name) => rel.Length == 0 ? name : rel + "/" + name;
    public static string ParentOf(string rel) => rel.Contains('/') ? rel[..rel.LastIndexOf('/')] : "";
    public static string NameOf(string rel) => rel[(rel.LastIndexOf('/') + 1)..];

    public static IEnumerable<string> Children(string dir) => Directory.EnumerateFileSystemEntries(dir)
        .Select(p => Path.GetFileName(p)!).Order(StringComparer.OrdinalIgnoreCase);

    public static string Time(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");

    // ---- sites and libraries ----------------------------------------------------------------

    public IEnumerable<string> Sites() => Directory.Exists(SitesDir) ? Children(SitesDir).Where(s => Directory.Exists(Path.Combine(SitesDir, s))) : [];
    public string SiteGuid(string site) => GuidOf("site:" + site).ToString();
    public string SiteId(string site) => $"{SharePointHost},{SiteGuid(site)},{GuidOf("web:" + site)}";
    public string SiteUrl(string site) => $"https://{SharePointHost}/sites/{Uri.EscapeDataString(site)}";

    public string SiteById(string id) =>
        Sites().FirstOrDefault(s => SiteId(s).Equals(id, StringComparison.OrdinalIgnoreCase) || SiteGuid(s) == id)
        ?? throw new ApiError(404, "itemNotFound", "The requested site was not found.");

    public string SiteByName(string name) =>
        Sites().FirstOrDefault(s => s.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ApiError(404, "itemNotFound", "The requested site was not found.");

    public IEnumerable<Library> Libraries(string site) =>
        Children(Path.Combine(SitesDir, site)).Where(l => Directory.Exists(Path.Combine(SitesDir, site, l))).Select(l => new Library(this, site, l));

    public Library LibraryByDrive(string driveId)
    {
        var key = driveId.StartsWith('b') ? Unhex(driveId[1..]) : null;
        var parts = key?.Split('/');
        if (parts is not { Length: 2 } || !IsSafe(key!) || !Directory.Exists(Path.Combine(SitesDir, parts[0], parts[1])))
            throw new ApiError(404, "itemNotFound", "The requested drive was not found.");
        return new Library(this, parts[0], parts[1]);
    }

    public Library LibraryByList(string site, string listId) =>
        Libraries(site).FirstOrDefault(l => l.ListId.Equals(listId.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)
            || l.Name.Equals(listId, StringComparison.OrdinalIgnoreCase))
        ?? throw new ApiError(404, "itemNotFound", "The requested list was not found.");

    // ---- changes ----------------------------------------------------------------------------

    /// <summary>journal.log: "ticks - driveId itemId" for ids that went away, "ticks + driveId path" for subtrees that arrived by move or restore.</summary>
    private string JournalPath => Path.Combine(Root, "journal.log");

    private void Journal(char kind, string driveId, string value) =>
        File.AppendAllText(JournalPath, $"{DateTime.UtcNow.Ticks}\t{kind}\t{driveId}\t{value}\n");

    public IEnumerable<(long Ticks, char Kind, string Value)> JournalSince(string driveId, long ticks) =>
        !File.Exists(JournalPath) ? [] : File.ReadLines(JournalPath).Select(l => l.Split('\t'))
            .Where(p => p.Length == 4 && p[2] == driveId && long.Parse(p[0]) > ticks)
            .Select(p => (long.Parse(p[0]), p[1][0], p[3]));

    private void JournalGone(Library lib, string rel)
    {
        foreach (var r in lib.Walk(rel).Prepend(rel)) Journal('-', lib.DriveId, Library.ItemId(r));
    }

    /// <summary>Renames or moves an item; its versions, grants and column values go with it.</summary>
    public void Move(Library from, string rel, Library to, string newRel)
    {
        JournalGone(from, rel);
        if (from.IsFolder(rel)) Directory.Move(from.Full(rel), to.Full(newRel));
        else File.Move(from.Full(rel), to.Full(newRel));
        var oldVersions = VersionsDir(from, rel);
        if (Directory.Exists(oldVersions))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(VersionsDir(to, newRel))!);
            Directory.Move(oldVersions, VersionsDir(to, newRel));
        }
        foreach (var file in new[] { PermissionsFile, FieldsFile })
        {
            var map = LoadMap(file);
            foreach (var key in map.Select(kv => kv.Key).ToList())
                if (key == from.Key(rel) || key.StartsWith(from.Key(rel) + "/"))
                {
                    var value = map[key]!.DeepClone();
                    map.Remove(key);
                    map[to.Key(newRel) + key[from.Key(rel).Length..]] = value;
                }
            SaveMap(file, map);
        }
        Journal('+', to.DriveId, newRel);
    }

    // ---- versions ---------------------------------------------------------------------------

    public string VersionsDir(Library lib, string rel) => Path.Combine(Root, "versions", lib.Site, lib.Name, rel);

    /// <summary>Older contents of a file, oldest first.</summary>
    public List<FileInfo> Versions(Library lib, string rel) => Directory.Exists(VersionsDir(lib, rel))
        ? new DirectoryInfo(VersionsDir(lib, rel)).GetFiles().OrderBy(f => int.Parse(f.Name)).ToList()
        : [];

    /// <summary>Keeps the current content of a non-empty file as a version before it is overwritten.</summary>
    public void SaveVersion(Library lib, string rel)
    {
        var current = new FileInfo(lib.Full(rel));
        if (!current.Exists || current.Length == 0) return;
        var dir = Directory.CreateDirectory(VersionsDir(lib, rel));
        var copy = Path.Combine(dir.FullName, (Versions(lib, rel).Count + 1).ToString());
        current.CopyTo(copy);
        File.SetLastWriteTimeUtc(copy, current.LastWriteTimeUtc);
    }

    // ---- recycle bin ------------------------------------------------------------------------

    /// <summary>recycle/{site}/{id}/{name} holds the deleted item, recycle/{site}/{id}.json where it came from.</summary>
    public string RecycleDir(string site) => Path.Combine(Root, "recycle", site);

    public string Recycle(Library lib, string rel, TenantUser by)
    {
        var id = Guid.NewGuid().ToString();
        var dir = Directory.CreateDirectory(Path.Combine(RecycleDir(lib.Site), id)).FullName;
        JournalGone(lib, rel);
        var target = Path.Combine(dir, NameOf(rel));
        if (lib.IsFolder(rel)) Directory.Move(lib.Full(rel), target); else File.Move(lib.Full(rel), target);
        File.WriteAllText(Path.Combine(RecycleDir(lib.Site), id + ".json"), new JsonObject
        {
            ["library"] = lib.Name, ["path"] = rel, ["deletedBy"] = by.Upn, ["deletedDateTime"] = Time(DateTime.UtcNow),
        }.ToJsonString());
        return id;
    }

    public sealed record Recycled(string Id, Library Library, string Path, string Content, TenantUser DeletedBy, DateTime Deleted);

    public IEnumerable<Recycled> RecycleBin(string site) => !Directory.Exists(RecycleDir(site)) ? [] :
        Directory.GetFiles(RecycleDir(site), "*.json").Select(f =>
        {
            var j = JsonNode.Parse(File.ReadAllText(f))!;
            var id = Path.GetFileNameWithoutExtension(f);
            var rel = (string)j["path"]!;
            return new Recycled(id, new Library(this, site, (string)j["library"]!), rel,
                Path.Combine(RecycleDir(site), id, NameOf(rel)), FindUser((string)j["deletedBy"]!) ?? Owner,
                DateTime.Parse((string)j["deletedDateTime"]!, null, System.Globalization.DateTimeStyles.AdjustToUniversal));
        }).OrderByDescending(r => r.Deleted);

    public Recycled RecycledItem(string site, string id) =>
        RecycleBin(site).FirstOrDefault(r => r.Id.Equals(id.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
        ?? throw new ApiError(404, "-2147024809, System.ArgumentException", "Item does not exist. It may have been deleted by another user.");

    public void Restore(Recycled item)
    {
        var lib = item.Library;
        if (lib.Exists(item.Path))
            throw new ApiError(409, "-2130575257, Microsoft.SharePoint.SPException", $"A file or folder with the name {lib.Key(item.Path)} already exists.");
        Directory.CreateDirectory(Path.GetDirectoryName(lib.Full(item.Path))!);
        if (Directory.Exists(item.Content)) Directory.Move(item.Content, lib.Full(item.Path)); else File.Move(item.Content, lib.Full(item.Path));
        Purge(item);
        Journal('+', lib.DriveId, item.Path);
    }

    public void Purge(Recycled item)
    {
        Directory.Delete(Path.Combine(RecycleDir(item.Library.Site), item.Id), recursive: true);
        File.Delete(Path.Combine(RecycleDir(item.Library.Site), item.Id + ".json"));
    }

    // ---- grants and column values -----------------------------------------------------------

    /// <summary>permissions.json: "site/library[/path]" → grants on that item; items below inherit the nearest.</summary>
    public string PermissionsFile => Path.Combine(Root, "permissions.json");

    /// <summary>fields.json: "site/library/path" → column values of that item.</summary>
    public string FieldsFile => Path.Combine(Root, "fields.json");

    public static JsonObject LoadMap(string file) =>
        File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();

    public static void SaveMap(string file, JsonObject map) =>
        File.WriteAllText(file, map.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>The grants that apply to an item and the path they are set on.</summary>
    public (string OwnerRel, JsonArray Grants) Grants(Library lib, string rel)
    {
        var map = LoadMap(PermissionsFile);
        for (var r = rel; ; r = ParentOf(r))
        {
            if (map[lib.Key(r)] is JsonArray grants) return (r, grants);
            if (r.Length == 0) return ("", new JsonArray());
        }
    }

    public static string PermissionId(JsonNode grant) => "p" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(grant.ToJsonString())))[..20];

    /// <summary>Removes a grant; an inherited one breaks inheritance, leaving the item the other inherited grants.</summary>
    public void RemoveGrant(Library lib, string rel, string permissionId)
    {
        var (_, grants) = Grants(lib, rel);
        var kept = grants.Where(g => PermissionId(g!) != permissionId).Select(g => g!.DeepClone()).ToArray();
        if (kept.Length == grants.Count) throw new ApiError(404, "itemNotFound", "The permission was not found.");
        var map = LoadMap(PermissionsFile);
        map[lib.Key(rel)] = new JsonArray(kept);
        SaveMap(PermissionsFile, map);
    }

    public JsonObject Fields(Library lib, string rel) => LoadMap(FieldsFile)[lib.Key(rel)]?.AsObject() ?? new JsonObject();

    public void SetFields(Library lib, string rel, JsonObject values)
    {
        var map = LoadMap(FieldsFile);
        var own = map[lib.Key(rel)]?.AsObject() ?? new JsonObject();
        foreach (var (k, v) in values) own[k] = v?.DeepClone();
        map[lib.Key(rel)] = own;
        SaveMap(FieldsFile, map);
    }

    /// <summary>Column names that hold values in a library (its custom columns).</summary>
    public IEnumerable<string> CustomColumns(Library lib) => LoadMap(FieldsFile)
        .Where(kv => kv.Key.StartsWith(lib.Key("") + "/")).SelectMany(kv => kv.Value!.AsObject().Select(f => f.Key)).Distinct();

    // ---- sign-ins ---------------------------------------------------------------------------

    /// <summary>signins/{upn}: its write time is the user's last sign-in.</summary>
    public void RecordSignIn(TenantUser user)
    {
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "signins")).FullName, user.Upn.ToLowerInvariant());
        File.WriteAllText(file, "");
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
    }

    public DateTime? LastSignIn(TenantUser user)
    {
        var file = Path.Combine(Root, "signins", user.Upn.ToLowerInvariant());
        return File.Exists(file) ? File.GetLastWriteTimeUtc(file) : null;
    }

    // ---- file hashes ------------------------------------------------------------------------

    /// <summary>QuickXorHash (base64), the hash SharePoint reports for files.</summary>
    public static string QuickXorHash(string file)
    {
        const int width = 160, shift = 11;
        var data = new ulong[3];
        long length = 0;
        var shiftSoFar = 0;
        var buffer = new byte[81920];
        using var stream = File.OpenRead(file);
        int n;
        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            int index = shiftSoFar / 64, offset = shiftSoFar % 64;
            for (var i = 0; i < Math.Min(n, width); i++)
            {
                var last = index == data.Length - 1;
                var bits = last ? 32 : 64;
                byte x = 0;
                for (var j = i; j < n; j += width) x ^= buffer[j];
                data[index] ^= (ulong)x << offset;
                if (offset > bits - 8) data[last ? 0 : index + 1] ^= (ulong)x >> (bits - offset);
                offset += shift;
                while (offset >= bits) { index = last ? 0 : index + 1; offset -= bits; last = index == data.Length - 1; bits = last ? 32 : 64; }
            }
            shiftSoFar = (shiftSoFar + shift * (n % width)) % width;
            length += n;
        }
        var hash = new byte[20];
        Buffer.BlockCopy(data, 0, hash, 0, 20);
        var len = BitConverter.GetBytes(length);
        for (var i = 0; i < 8; i++) hash[12 + i] ^= len[i];
        return Convert.ToBase64String(hash);
    }
}
