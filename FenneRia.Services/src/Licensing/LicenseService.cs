/*
 * Keeps the application's license state in memory and moves it through the Free, Trial, Active,
 * Grace and Expired statuses. Activation, deactivation and revalidation call the license provider,
 * write the result to the repository and raise StateChanged. These three operations queue on one
 * semaphore, while readers take the current state reference without locking. At startup the hosted
 * loader restores state from the database, provisions an installation id and starts a revalidation
 * loop that runs until host shutdown cancels its token.
 */
using System.ComponentModel;
using FenneRia.Common.Models.Modules;
using FenneRia.Persistence.Data;
using FenneRia.Licensing.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Licensing;

/// <summary>
/// Core license service: owns state, orchestrates provider calls + SQLite persistence.
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly ILicenseProvider _provider;
    private readonly LicenseRepository _licenseRepo;
    private readonly ILogger<LicenseService> _logger;

    /// <summary>
    /// Grace runs for seven days after ExpiresAt: a license expiring at day 0 stays Grace until day
    /// 7, then becomes Expired.
    /// </summary>
    private static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);
    /// <summary>
    /// Applies only when the provider call throws. The state is kept while no more than seven days
    /// have passed since LastValidated, which both accepted and rejected responses update.
    /// </summary>
    private static readonly TimeSpan OfflineTrustWindow = TimeSpan.FromDays(7);
    private static readonly TimeSpan RevalidationInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// Activate, Deactivate and Revalidate wait at most 30 seconds for the lock, then throw
    /// LockTimeoutException instead of blocking forever.
    /// </summary>
    private const int LicenseLockTimeoutMs = 30000;

    public event Action<LicenseState>? StateChanged;

    /// <summary>
    /// Subscriber exceptions are logged and swallowed, so a failing handler cannot abort an
    /// activation or revalidation that has already been saved.
    /// </summary>
    private void RaiseStateChanged()
    {
        try { StateChanged?.Invoke(_currentState); }
        catch (Exception ex) { _logger.LogWarning(ex, "License StateChanged subscriber threw"); }
    }

    /// <summary>
    /// Single permit: only one of Activate, Deactivate or Revalidate mutates state at a time.
    /// LoadFromDb and the readers do not take it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Always replaced as a whole value, never changed in place, so a caller of GetCurrentState
    /// keeps a consistent snapshot.
    /// </summary>
    private LicenseState _currentState = new();

    public LicenseService(
        ILicenseProvider provider,
        LicenseRepository licenseRepo,
        ILogger<LicenseService> logger)
    {
        _provider = provider;
        _licenseRepo = licenseRepo;
        _logger = logger;
    }

    public LicenseState GetCurrentState() => _currentState;

    public bool IsFeatureAllowed(string featureName)
    {
        // Use the shared tier-rank gate: Status must be Trial/Active/Grace, and the
        // entitling tier is matched by RANK rather than by exact tier equality.
        var required = FeatureGate.RequiredTier(featureName);
        // A feature whose required tier is Free is allowed in every status, even Expired.
        if (required == LicenseTier.Free) return true; // unknown/ungated feature — never silently disable

        var st = _currentState;
        var statusOk = st.Status is LicenseStatus.Trial or LicenseStatus.Active or LicenseStatus.Grace;
        // The tier comparison uses enum order. A higher-ranked tier in Grace passes; the exact
        // required tier in Expired fails because the status check comes first.
        return statusOk && st.Tier >= required;
    }

    public void EnsureFeature(string featureName)
    {
        if (!IsFeatureAllowed(featureName))
            throw new LicenseRequiredException(featureName, FeatureGate.RequiredTier(featureName));
    }

    public void LoadFromDb()
    {
        var record = _licenseRepo.GetLicenseState();

        if (record == null)
        {
            _currentState = new LicenseState();
            _logger.LogInformation("No license state in DB — running as Free/Unlicensed");
            RaiseStateChanged();
            return;
        }

        _currentState = RecordToState(record);
        // Stored status is re-evaluated against the clock. A record saved as Active whose
        // ExpiresAt has passed loads as Grace or Expired.
        _currentState = EvaluateExpiry(_currentState);

        _logger.LogInformation("Loaded license: {Status}/{Tier}", _currentState.Status, _currentState.Tier);
        RaiseStateChanged();
    }

    public async Task<LicenseState> ActivateAsync(string licenseKey)
    {
        // The wait sits outside the try, so a timeout throws without reaching the finally and
        // never releases a permit it did not take.
        if (!await _lock.WaitAsync(LicenseLockTimeoutMs))
        {
            throw new FenneRia.Common.Exceptions.LockTimeoutException("LicenseService", "license", LicenseLockTimeoutMs);
        }

        try
        {
            var machineName = Environment.MachineName;
            var response = await _provider.ActivateLicenseAsync(licenseKey, machineName);

            // A rejected key keeps the previous license. Only ErrorMessage changes, nothing is
            // persisted and no event is raised.
            if (!response.Valid)
            {
                _currentState = _currentState with { ErrorMessage = response.Error };
                return _currentState;
            }

            var now = DateTime.UtcNow;
            // Builds a fresh state with no carry-over. GraceDeadline is null when the response has
            // no expiry.
            _currentState = new LicenseState
            {
                Status = LicenseStatus.Active,
                Tier = response.Tier,
                LicenseKey = licenseKey,
                InstanceId = response.InstanceId,
                ExpiresAt = response.ExpiresAt,
                LastValidated = now,
                GraceDeadline = response.ExpiresAt?.Add(GracePeriod),
                CustomerEmail = response.CustomerEmail,
                CustomerName = response.CustomerName,
                Entitlements = ModuleClaimMapping.ToEntitlementSet(response, _logger)
            };

            // Activation is the only caller that passes a non-null activatedAt; revalidation saves
            // with null.
            SaveToDb(_currentState, now);

            _logger.LogInformation("License activated: {Tier}, expires {ExpiresAt}",
                _currentState.Tier, _currentState.ExpiresAt);

            await NotifyStateChanged();
            return _currentState;
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task<LicenseSignupResult> RecoverLicenseKeyAsync(string email, CancellationToken ct = default)
        => _provider.RequestLicenseAsync(email, ct);

    public async Task<LicenseState> DeactivateAsync()
    {
        if (!await _lock.WaitAsync(LicenseLockTimeoutMs))
        {
            throw new FenneRia.Common.Exceptions.LockTimeoutException("LicenseService", "license", LicenseLockTimeoutMs);
        }

        try
        {
            var st = _currentState;

            // The remote call is made only when both key and instance id exist. A rejected
            // response is only logged and local clearing still happens; an exception from the
            // provider propagates before the state is cleared.
            if (!string.IsNullOrEmpty(st.LicenseKey) && !string.IsNullOrEmpty(st.InstanceId))
            {
                var response = await _provider.DeactivateLicenseAsync(st.LicenseKey, st.InstanceId);
                if (!response.Valid)
                    _logger.LogWarning("Remote deactivation failed: {Error}", response.Error);
            }

            _currentState = new LicenseState();
            _licenseRepo.ClearLicenseState();

            _logger.LogInformation("License deactivated");
            await NotifyStateChanged();
            return _currentState;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<LicenseState> RevalidateAsync()
    {
        if (!await _lock.WaitAsync(LicenseLockTimeoutMs))
        {
            throw new FenneRia.Common.Exceptions.LockTimeoutException("LicenseService", "license", LicenseLockTimeoutMs);
        }

        try
        {
            var st = _currentState;
            // With no key there is nothing to validate, so the state is returned as-is and no
            // event fires.
            if (string.IsNullOrEmpty(st.LicenseKey))
                return st;

            // Capture pre-state so we can detect a real transition and notify —
            // including the offline / network-error paths.
            var preStatus = st.Status;
            var preTier = st.Tier;
            // Entitlements are compared by reference below. A rejection on a state that already
            // holds Empty leaves the reference equal, so by itself it does not trigger a
            // notification.
            var preEntitlements = st.Entitlements;

            try
            {
                var response = await _provider.ValidateLicenseAsync(st.LicenseKey, st.InstanceId);
                var now = DateTime.UtcNow;

                if (response.Valid)
                {
                    // An accepted response forces Active whatever the previous status was.
                    // Customer fields fall back to stored values when the server omits them.
                    _currentState = st with
                    {
                        Status = LicenseStatus.Active,
                        Tier = response.Tier,
                        ExpiresAt = response.ExpiresAt,
                        LastValidated = now,
                        GraceDeadline = response.ExpiresAt?.Add(GracePeriod),
                        CustomerEmail = response.CustomerEmail ?? st.CustomerEmail,
                        CustomerName = response.CustomerName ?? st.CustomerName,
                        ErrorMessage = null,
                        // Fresh claims → recompute entitlements with the SERVER's claims
                        // (never reuse st's).
                        Entitlements = ModuleClaimMapping.ToEntitlementSet(response, _logger)
                    };
                }
                else
                {
                    // A rejected response keeps the stored ExpiresAt and lets EvaluateExpiry pick
                    // the status. Expiry three days ago gives Grace with a deadline four days
                    // ahead.
                    _currentState = EvaluateExpiry(st with
                    {
                        LastValidated = now,
                        ErrorMessage = response.Error,
                        // Rejected revalidation collapses entitlements to Empty.
                        Entitlements = ModuleEntitlementSet.Empty
                    });
                }

                // Both response paths persist. The offline path below does not, so the database
                // keeps the last server-backed state.
                SaveToDb(_currentState, null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Revalidation network error, applying offline trust");
                // Works from the pre-call snapshot, so only the status can change here, to Expired
                // once the trust window has run out.
                _currentState = ApplyOfflineTrust(st);
            }

            // State can change without failure: the Grace→Expired boundary and the
            // 7-day offline-trust boundary are pure evaluations that need no /validate
            // response. If the state machine moved (e.g. Grace → Expired at 7 days),
            // publish it — otherwise the in-app shell stays blind until restart.
            if (_currentState.Status != preStatus || _currentState.Tier != preTier
                || !ReferenceEquals(_currentState.Entitlements, preEntitlements))
                await NotifyStateChanged();

            return _currentState;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Runs a periodic loop that revalidates the license every <see cref="RevalidationInterval"/>
    /// (4 hours). Call this from a background hosted service on startup with a non-cancelled token;
    /// the loop stops when the token fires (app shutdown). No-op until a license key is activated.
    /// </summary>
    public async Task StartPeriodicValidation(CancellationToken ct)
    {
        // The first tick comes four hours after start, so startup relies on LoadFromDb's expiry
        // evaluation rather than an immediate revalidation.
        using var timer = new PeriodicTimer(RevalidationInterval);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await timer.WaitForNextTickAsync(ct);
                // Free states are skipped without a provider call; the status is read without the
                // lock.
                if (_currentState.Status != LicenseStatus.Free)
                    await RevalidateAsync();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any other failure, including a lock timeout from RevalidateAsync, is logged and
                // the loop waits for the next tick.
                _logger.LogWarning(ex, "Periodic license revalidation error");
            }
        }
    }

    // ── Private helpers ──

    private LicenseState EvaluateExpiry(LicenseState st)
    {
        // Trial and Free states and licenses without an expiry date are never moved by the clock.
        if (st.Status is LicenseStatus.Free or LicenseStatus.Trial)
            return st;

        if (st.ExpiresAt == null)
            return st;

        var now = DateTime.UtcNow;

        // With ExpiresAt T: now before T gives Active; T plus 2 days gives Grace with deadline T
        // plus 7 days; T plus 8 days gives Expired. An Expired state whose ExpiresAt lies in the
        // future returns to Active.
        if (now < st.ExpiresAt.Value)
            return st with { Status = LicenseStatus.Active };

        var graceEnd = st.ExpiresAt.Value.Add(GracePeriod);
        if (now < graceEnd)
            return st with { Status = LicenseStatus.Grace, GraceDeadline = graceEnd };

        return st with { Status = LicenseStatus.Expired, GraceDeadline = graceEnd };
    }

    private LicenseState ApplyOfflineTrust(LicenseState st)
    {
        // A license never validated has no trust to fall back on and becomes Expired at once.
        if (st.LastValidated == null)
            return st with { Status = LicenseStatus.Expired };

        var elapsed = DateTime.UtcNow - st.LastValidated.Value;

        // The boundary is inclusive: exactly seven days since the last validation still keeps the
        // state unchanged, including Grace.
        if (elapsed <= OfflineTrustWindow)
            return st;

        return st with { Status = LicenseStatus.Expired };
    }

    private void SaveToDb(LicenseState st, DateTime? activatedAt)
    {
        var record = StateToRecord(st, activatedAt);
        _licenseRepo.SaveLicenseState(record);
    }

    /// <summary>
    /// Raises the event synchronously and returns a completed task.
    /// </summary>
    private Task NotifyStateChanged()
    {
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    private static LicenseState RecordToState(FenneRia.Models.LicenseStateRecord r)
    {
        return new LicenseState
        {
            Status = Enum.TryParse<LicenseStatus>(r.Status, true, out var status) ? status : LicenseStatus.Free,
            Tier = Enum.TryParse<LicenseTier>(r.Tier, true, out var tier) ? tier : LicenseTier.Free,
            // Key secrecy at rest: decrypt on read. Never send the result to
            // telemetry / logs / support surfaces.
            LicenseKey = SecretProtection.Unprotect(r.LicenseKey),
            InstanceId = r.InstanceId,
            ExpiresAt = ParseIso(r.ExpiresAt),
            LastValidated = ParseIso(r.LastValidated),
            GraceDeadline = ParseIso(r.GraceDeadline),
            CustomerEmail = r.CustomerEmail,
            CustomerName = r.CustomerName
        };
    }

    private static FenneRia.Models.LicenseStateRecord StateToRecord(LicenseState st, DateTime? activatedAt)
    {
        return new FenneRia.Models.LicenseStateRecord
        {
            // Encrypt the license key before persisting.
            LicenseKey = SecretProtection.Protect(st.LicenseKey),
            InstanceId = st.InstanceId,
            Tier = st.Tier.ToString(),
            Status = st.Status.ToString(),
            ExpiresAt = st.ExpiresAt?.ToString("o"),
            LastValidated = st.LastValidated?.ToString("o"),
            GraceDeadline = st.GraceDeadline?.ToString("o"),
            CustomerEmail = st.CustomerEmail,
            CustomerName = st.CustomerName,
            ActivatedAt = activatedAt?.ToString("o")
        };
    }

    /// <summary>
    /// Null, empty and unparseable text all become null rather than throwing.
    /// </summary>
    private static DateTime? ParseIso(string? iso)
    {
        if (string.IsNullOrEmpty(iso))
            return null;

        return DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d
            : null;
    }
}

/// <summary>
/// IHostedService that loads License state on application startup.
/// </summary>
[Description("FenneRia Licensing Service")]
public class LicenseStartupLoader : IHostedService
{
    private readonly LicenseService _licenseService;
    private readonly IInstallationIdProvider _installationId;
    private readonly ILogger<LicenseStartupLoader> _logger;
    private CancellationTokenSource? _validationCts;

    public LicenseStartupLoader(
        LicenseService licenseService,
        IInstallationIdProvider installationId,
        ILogger<LicenseStartupLoader> logger)
    {
        _licenseService = licenseService;
        _installationId = installationId;
        _logger = logger;
    }

    /// <summary>
    /// Each step has its own try, so a failed load or id provisioning is logged and neither stops
    /// the other steps nor host startup.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _licenseService.LoadFromDb();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LicenseService.LoadFromDb failed at startup");
        }

        // First-run installation id provisioning. Independent of license
        // considerations — a fresh install with no license still needs an
        // identity for future activation.
        try
        {
            // The returned id is discarded; the call is made only for its side effect of creating
            // the id when none exists.
            _ = _installationId.GetOrCreate();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Installation id provisioning failed at startup");
        }

        // The linked source cancels when either the startup token or StopAsync fires.
        _validationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The loop runs without being awaited, so StartAsync returns at once; the loop catches its
        // own errors.
        _ = _licenseService.StartPeriodicValidation(_validationCts.Token);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling ends the loop at its next await before the source is disposed and cleared, so
        // a second stop call does nothing.
        _validationCts?.Cancel();
        _validationCts?.Dispose();
        _validationCts = null;
        return Task.CompletedTask;
    }
}
