namespace FenneRia.Services.Services.Operations;

/// <summary>
/// A planned move of the tenant database folder: the current and the new folder, whether they are
/// the same place (nothing to move), the tenant folders to move and their size.
/// </summary>
public sealed record MigrationPlan(
    string SourcePath,
    string DestinationPath,
    bool SamePath,
    IReadOnlyList<string> TenantIds,
    long TotalBytes)
{
    public int TenantCount => TenantIds.Count;
}
