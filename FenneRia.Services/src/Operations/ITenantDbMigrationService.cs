namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Plans and executes the relocation of the tenant database folder.
/// </summary>
public interface ITenantDbMigrationService
{
    /// <summary>Preflight source scan only — validates the destination path,
    /// computes item count + total bytes for the relocation plan.</summary>
    MigrationPlan BuildPlan(string destinationPath);

    /// <summary>
    /// Runs the full relocation. connectionId named the client that progress was pushed to in the
    /// hosted version; the desktop reports through <paramref name="progress"/>.
    /// </summary>
    Task<MigrationResult> ExecuteAsync(
        string destinationPath,
        string? connectionId = null,
        CancellationToken ct = default,
        IProgress<TenantDbMoveProgress>? progress = null);
}
