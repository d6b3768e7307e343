#pragma warning disable CA1848 // Use the LoggerMessage delegates — OK in background service
using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Modules;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services;

/// <summary>
/// Builds the tenant SQLite file and runs queued/running job reconciliation plus retention cleanup.
/// Idempotent: the recovery path only executes once per tenant.
/// </summary>
public class PostLoginInitializer : IPostLoginInitializer
{
    private readonly DbConnectionFactory _db;
    private readonly StartupRecoveryService _recovery;
    private readonly DataRetentionService _retention;
    private readonly ISiteScanService _siteScan;
    private readonly ISiteRepository _siteRepo;
    private readonly ILogger<PostLoginInitializer> _logger;
    private readonly ModuleBootstrapper? _moduleBootstrapper;
    /// <summary>
    /// Volatile so the flag reads current outside the lock; together with _lastTenantId it decides
    /// whether the work repeats after a tenant switch.
    /// </summary>
    private volatile bool _hasRun;
    private string? _lastTenantId;
    private readonly object _runLock = new();
    /// <summary>The running metadata sweep and its cancellation, while one runs.</summary>
    private CancellationTokenSource? _backgroundCts;
    private Task _background = Task.CompletedTask;

    public PostLoginInitializer(
        DbConnectionFactory db,
        StartupRecoveryService recovery,
        DataRetentionService retention,
        ISiteScanService siteScan,
        ISiteRepository siteRepo,
        ILogger<PostLoginInitializer> logger,
        ModuleBootstrapper? moduleBootstrapper = null)
    {
        _db = db;
        _recovery = recovery;
        _retention = retention;
        _siteScan = siteScan;
        _siteRepo = siteRepo;
        _logger = logger;
        _moduleBootstrapper = moduleBootstrapper;
    }

    /// <summary>
    /// Builds the per-tenant SQLite file and runs orchestration recovery. Does nothing
    /// when no tenant id is given.
    /// </summary>
    public void InitializeTenantAndRun(string tenantId)
    {
        // An empty id returns quietly here, while TryInitializeTenantAndRun logs an error and
        // reports false.
        if (string.IsNullOrEmpty(tenantId)) return;
        _db.InitializeForTenant(tenantId);
        RunIfNeeded();
    }

    /// <summary>True once a tenant-specific SQLite file is attached (post-login).</summary>
    public bool IsTenantDbInitialized => _db.IsInitialized;

    /// <summary>
    /// Safe method for interactive login path — initializes tenant DB only if tenantId is available.
    /// </summary>
    public bool TryInitializeTenantAndRun(string tenantId)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            _logger.LogError("Cannot initialize DB — no TenantId available after auth. For interactive login, ensure MSAL returns a tenant claim. For service account, ensure TenantId is in credentials or appsettings.");
            return false;
        }
        _db.InitializeForTenant(tenantId);
        RunIfNeeded();
        return true;
    }

    /// <summary>
    /// Runs startup orchestration against the active SQLite tenant file if not already run
    /// for the current tenant.
    /// Uses a lock to prevent re-entrancy if called concurrently.
    /// </summary>
    public void RunIfNeeded()
    {
        // Recovery and retention need the tenant file attached first; a call before login is
        // skipped, and a later call will run the tasks.
        if (!_db.IsInitialized)
        {
            _logger.LogWarning("PostLoginInitializer called before DB is initialized — skipping");
            return;
        }

        lock (_runLock)
        {
            // A repeat for the same tenant is a no-op; a different tenant id runs everything
            // again.
            if (_hasRun && _db.TenantId == _lastTenantId)
                return;

            _logger.LogDebug("Running post-login startup tasks for tenant {TenantId}", _db.TenantId);

            try
            {
                // Recovery runs before retention so queued or running jobs are reconciled before
                // old data is purged.
                _recovery.RunAll();
                _retention.PurgeExpiredData();

                // Install module defaults (if a bootstrapper is registered).
                _moduleBootstrapper?.Bootstrap();
            }
            catch (Exception ex)
            {
                // Failures are logged but still mark the tenant as run, so a failed startup is not
                // retried on the next call for the same tenant.
                _logger.LogWarning(ex, "Post-login startup tasks encountered an error");
            }

            _hasRun = true;
            _lastTenantId = _db.TenantId;
        }
    }

    /// <summary>
    /// Builds the tenant's SQLite file and runs the startup tasks for it. Unlike
    /// <see cref="TryInitializeTenantAndRun"/> a missing tenant id throws, so activating a tenant
    /// session without one fails instead of running on no database.
    /// </summary>
    public void InitializeTenantRequired(string tenantId)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new InvalidOperationException("The signed-in session has no tenant id, so its database cannot be opened.");
        _db.InitializeForTenant(tenantId);
        RunIfNeeded();
    }

    /// <summary>
    /// Starts the tenant's background metadata sweep unless one is already running; does nothing
    /// before a tenant database is attached.
    /// </summary>
    public void StartBackgroundTasks()
    {
        if (!_db.IsInitialized) return;
        lock (_runLock)
        {
            if (_backgroundCts is not null) return;
            var cts = new CancellationTokenSource();
            _backgroundCts = cts;
            _background = Task.Run(() => SweepAsync(cts.Token));
        }
    }

    /// <summary>Cancels the background sweep and waits until it has stopped.</summary>
    public async Task CancelAndWaitAsync()
    {
        CancellationTokenSource? cts;
        Task running;
        lock (_runLock)
        {
            cts = _backgroundCts;
            _backgroundCts = null;
            running = _background;
        }
        if (cts is null) return;
        cts.Cancel();
        await running.ConfigureAwait(false);
        cts.Dispose();
    }

    /// <summary>
    /// Opportunistic metadata sweep: refreshes site metadata, then an incremental analysis of
    /// every pinned site in the per-tenant SQLite DB (none when the user has no pins yet).
    /// </summary>
    private async Task SweepAsync(CancellationToken ct)
    {
        try { await _siteScan.ScanAllSitesAsync(ScanDepth.Standard, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception ex) { _logger.LogWarning(ex, "Tenant metadata sweep failed"); }

        try
        {
            var pinnedSiteIds = _siteRepo.GetPinnedSiteIds();
            if (pinnedSiteIds.Count > 0)
                await _siteScan.ScanSitesAsync(pinnedSiteIds, ScanDepth.Shallow, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { _logger.LogWarning(ex, "Pinned-site incremental sweep failed"); }
    }
}
#pragma warning restore CA1848
