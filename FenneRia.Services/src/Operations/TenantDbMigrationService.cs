using FenneRia.Persistence.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Moves the tenant database folder (one sub-folder per tenant holding its database) to the folder
/// the user picked in Settings: copy, verify, point the installation's tenantDbBasePath setting at
/// the new folder, then remove the old copies. Runs at start, before a tenant database is opened;
/// a failure leaves the old folder in use.
/// </summary>
public sealed class TenantDbMigrationService : ITenantDbMigrationService
{
    private readonly DbConnectionFactory _db;
    private readonly ILogger<TenantDbMigrationService> _logger;

    public TenantDbMigrationService(DbConnectionFactory db, ILogger<TenantDbMigrationService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>Throws <see cref="InvalidOperationException"/> with the reason when the destination
    /// cannot take the databases.</summary>
    public MigrationPlan BuildPlan(string destinationPath)
    {
        if (string.IsNullOrWhiteSpace(destinationPath))
            throw new InvalidOperationException("No destination folder was given.");
        // Both slash forms are rejected before the path is resolved.
        if (destinationPath.StartsWith(@"\\") || destinationPath.StartsWith("//"))
            throw new InvalidOperationException("UNC paths are not allowed.");

        // Both paths are made full and trimmed so the folder checks below can compare them as
        // text.
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_db.ResolveTenantDbBasePath()));
        var destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationPath));
        // The same folder, compared case-insensitively, gives a plan that copies nothing and skips
        // the other checks.
        if (SameFolder(source, destination))
            return new MigrationPlan(source, destination, true, [], 0);
        if (!Directory.Exists(destination))
            throw new InvalidOperationException($"Directory does not exist: {destination}");
        // The separator is appended so that a sibling such as "db2" is not taken for a folder
        // inside "db".
        if (destination.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The destination {destination} lies inside the current database folder {source}.");

        // As at start, every sub-folder holding a tenant database is a tenant.
        var tenants = Directory.Exists(source)
            ? Directory.EnumerateDirectories(source)
                .Where(d => File.Exists(Path.Combine(d, DbConnectionFactory.TenantDbFileName)))
                .Select(d => Path.GetFileName(d)).ToList()
            : [];
        // The move stops here rather than mixing into an existing tenant folder. File.Copy also
        // refuses to overwrite.
        if (tenants.FirstOrDefault(t => Directory.Exists(Path.Combine(destination, t))) is { } taken)
            throw new InvalidOperationException($"The destination already holds a database folder for tenant {taken}.");

        // Every file under a tenant folder counts, not only the database file.
        var bytes = tenants.Sum(t => Files(Path.Combine(source, t)).Sum(f => new FileInfo(f).Length));
        return new MigrationPlan(source, destination, false, tenants, bytes);
    }

    public Task<MigrationResult> ExecuteAsync(
        string destinationPath,
        string? connectionId = null,
        CancellationToken ct = default,
        IProgress<TenantDbMoveProgress>? progress = null)
        => Task.Run(() => Execute(BuildPlan(destinationPath), progress, ct), ct);

    private MigrationResult Execute(MigrationPlan plan, IProgress<TenantDbMoveProgress>? progress, CancellationToken ct)
    {
        if (plan.SamePath) return new MigrationResult(plan.SourcePath, plan.DestinationPath, 0, 0);

        // Pooled connections keep database files open; release them before copying.
        SqliteConnection.ClearAllPools();
        // done counts bytes copied across all tenants, to match plan.TotalBytes.
        long done = 0;
        var copied = new List<string>();
        string? current = null;
        try
        {
            foreach (var tenant in plan.TenantIds)
            {
                current = tenant;
                // The tenant is recorded before its first file, so a partly copied folder is also
                // removed on failure.
                copied.Add(tenant);
                var from = Path.Combine(plan.SourcePath, tenant);
                foreach (var file in Files(from))
                {
                    ct.ThrowIfCancellationRequested();
                    var target = Path.Combine(plan.DestinationPath, tenant, Path.GetRelativePath(from, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target);
                    done += new FileInfo(file).Length;
                    // The first number is the zero-based index of the tenant being copied; while
                    // copying the second of 3 tenants it reports 1 of 3.
                    progress?.Report(new TenantDbMoveProgress(copied.Count - 1, plan.TenantCount, done, plan.TotalBytes, "Copying"));
                }
            }

            progress?.Report(new TenantDbMoveProgress(plan.TenantCount, plan.TenantCount, done, plan.TotalBytes, "Verifying"));
            foreach (var tenant in plan.TenantIds)
            {
                current = tenant;
                var from = Path.Combine(plan.SourcePath, tenant);
                // Verification compares file lengths only, file by file against the copy.
                if (Files(from).Any(f => new FileInfo(f).Length != new FileInfo(Path.Combine(plan.DestinationPath, tenant, Path.GetRelativePath(from, f))).Length))
                    throw new IOException("The copy differs from the original.");
            }
        }
        catch (Exception ex)
        {
            // On any failure only the new copies are removed. The source and the setting are
            // untouched, so the old folder stays in use.
            foreach (var tenant in copied) TryDelete(Path.Combine(plan.DestinationPath, tenant));
            // Cancellation is rethrown as is. Anything else is wrapped with the tenant that was
            // being handled.
            if (ex is OperationCanceledException) throw;
            throw new TenantDbMigrationException($"Moving the database of tenant {current} failed: {ex.Message}", current!, ex);
        }

        // The default folder is stored as no override, so Settings shows the default again.
        _db.SetInstallationSetting("tenantDbBasePath",
            SameFolder(plan.DestinationPath, Path.GetFullPath(_db.GetDefaultTenantDbBasePath())) ? "" : plan.DestinationPath);
        // Old folders are removed only after the setting points at the new folder. A folder that
        // cannot be removed is logged and left in place.
        foreach (var tenant in plan.TenantIds) TryDelete(Path.Combine(plan.SourcePath, tenant));
        _logger.LogInformation("Moved {Count} tenant database folder(s), {Bytes} bytes, from {Source} to {Destination}",
            plan.TenantCount, done, plan.SourcePath, plan.DestinationPath);
        return new MigrationResult(plan.SourcePath, plan.DestinationPath, plan.TenantCount, done);
    }

    private static IEnumerable<string> Files(string folder) => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories);

    private static bool SameFolder(string a, string b)
        => string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    private void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not remove {Folder}", folder);
        }
    }
}
