/*
 * Identifies a workspace location by tenant, surface, site, drive, root item and storage scope.
 */
namespace FenneRia.State;

public sealed record WorkspaceLocationKey(
    string TenantId,
    WorkspaceSurfaceKind Surface,
    string SiteId,
    string? DriveId,
    string? RootItemId,
    string? StorageScope)
{
    /// <summary>
    /// Null parts become empty and every part is trimmed and lowercased, so (" T1 ", Files, "S",
    /// null, null, null) gives "t1|files|s|||".
    /// </summary>
    public string Canonical => string.Join("|",
        Normalize(TenantId),
        Surface.ToString().ToLowerInvariant(),
        Normalize(SiteId),
        Normalize(DriveId),
        Normalize(RootItemId),
        Normalize(StorageScope));

    private static string Normalize(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();
}
