/*
 * Provides Microsoft 365 license cost analysis behind two separately consented capabilities:
 * subscribed SKU inventory and sign-in activity. ScanAndPersistAsync reads both from Microsoft
 * Graph and stores snapshots through the license repository. The summary methods read only those
 * stored snapshots and the repository's cost assumptions, then pass them to LicenseCostCalculator.
 * Their figures therefore reflect the last successful scan. The AuthService consent flags decide
 * which halves of a scan run and how each capability is reported.
 */
using FenneRia.Common.Models.Cost;
using FenneRia.Common.Models.M365;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Persistence.Data;
using Microsoft.Extensions.Logging;
using GraphUser = Microsoft.Graph.Models.User;

namespace FenneRia.Services.Services.Cost;

public sealed class M365LicenseService : IM365LicenseService
{
    private readonly AuthService _auth;
    private readonly ICostAnalysisRepository _repo;
    private readonly IM365LicenseRepository _licenseRepo;
    /// <summary>
    /// Runs only after a scan has stored at least one SKU row, and receives that scan's timestamp.
    /// </summary>
    private readonly LicenseChangeDetector _detector;
    private readonly ILogger<M365LicenseService>? _logger;

    public M365LicenseService(AuthService auth, ICostAnalysisRepository repo, IM365LicenseRepository licenseRepo, LicenseChangeDetector detector, ILogger<M365LicenseService>? logger = null)
    {
        _auth = auth;
        _repo = repo;
        _licenseRepo = licenseRepo;
        _detector = detector;
        _logger = logger;
    }

    // --- Capability A: subscribedSkus -------------------------------------

    private CapabilityStatusDto GatedStatus(bool available) => new(
        Gate: CostCapabilityGate.SubscribedSkus,
        IsAvailable: available,
        RequiredPermission: "LicenseAssignment.Read.All",
        Explanation: available ? "Microsoft 365 license inventory is available." :
            "Microsoft 365 license inventory requires read access to your tenant's subscribed SKUs. Grant the additional permission to enable license cost analysis.");

    /// <summary>
    /// The consent flag is read on every call, so the status changes as soon as consent is granted,
    /// without rebuilding the service.
    /// </summary>
    public CapabilityStatusDto GetCapabilityStatus() => GatedStatus(_auth.LicenseConsentAvailable);

    public Task<bool> RequestCapabilityConsentAsync(CancellationToken ct = default) => _auth.RequestLicenseConsentAsync(ct);

    public Task<LicenseSummaryDto> GetLicenseSummaryAsync(CostScope scope, CancellationToken ct = default)
    {
        // The per-scope assumptions supply SKU annual prices, the currency and the dormancy
        // threshold used below.
        var a = _repo.GetAssumptions(scope);
        // Real prepaid-unit data from the latest stored subscribedSkus snapshot (persisted by
        // ScanAndPersistAsync after consent).
        var skus = _licenseRepo.GetLatestSkuSnapshot().Select(r => new SubscribedSkuData(
            r.SkuId, string.IsNullOrEmpty(r.SkuPartNumber) ? "(unknown)" : r.SkuPartNumber,
            r.PrepaidEnabledUnits, r.PrepaidSuspendedUnits, r.PrepaidWarningUnits, r.ConsumedUnits)).ToList();
        // Unlike the dormant path, this summary is built whether or not consent is present; the
        // capability status only reports the flag alongside whatever snapshot is stored.
        var dto = LicenseCostCalculator.BuildSummary(skus, a.SkuAnnualPrices, a.CurrencyCode, GatedStatus(_auth.LicenseConsentAvailable));
        // Surface the latest persisted capture time so the UI can show an "as of" label.
        dto.LastScannedAtUtc = _licenseRepo.GetLatestSkuSnapshotAtUtc();
        // All work here is synchronous, so the result is wrapped in an already completed task.
        return Task.FromResult(dto);
    }

    // --- Capability B: signInActivity (dormant licenses) -----------------

    private CapabilityStatusDto SignInActivityGatedStatus(bool available) => new(
        Gate: CostCapabilityGate.SignInActivity,
        IsAvailable: available,
        RequiredPermission: "AuditLog.Read.All",
        Explanation: available
            ? "Sign-in activity is available for dormant-license detection."
            : "Dormant-license detection requires read access to sign-in activity (AuditLog.Read.All) plus Microsoft Entra ID P1/P2. Grant the additional permission to enable it.");

    public CapabilityStatusDto GetSignInActivityCapability() => SignInActivityGatedStatus(_auth.SignInActivityConsentAvailable);

    public Task<bool> RequestSignInActivityConsentAsync(CancellationToken ct = default) => _auth.RequestSignInActivityConsentAsync(ct);

    public Task<DormantLicensesSummaryDto> GetDormantCandidatesAsync(CostScope scope, CancellationToken ct = default)
    {
        var a = _repo.GetAssumptions(scope);

        // No consent - surface gated so the view can show the grant prompt.
        if (!_auth.SignInActivityConsentAvailable)
            return Task.FromResult(new DormantLicensesSummaryDto
            {
                CurrencyCode = a.CurrencyCode,
                Capability = SignInActivityGatedStatus(false)
            });

        // Assemble data from the persisted snapshots. SkuId -> SkuPartNumber from the latest SKU snapshot.
        var skuIdToPartNumber = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Later rows with the same SkuId overwrite earlier ones, matched case-insensitively. SKUs
        // with an empty id or part number get no lookup entry.
        foreach (var sku in _licenseRepo.GetLatestSkuSnapshot())
            if (!string.IsNullOrEmpty(sku.SkuId) && !string.IsNullOrEmpty(sku.SkuPartNumber))
                skuIdToPartNumber[sku.SkuId] = sku.SkuPartNumber;

        var users = _licenseRepo.GetLatestUserLicenseSnapshot().Select(r => new DormantUserData(
            r.UserId, r.UserPrincipalName, r.LastSignInUtc, r.AssignedSkuIds)).ToList();
        // With no stored licensed users, for example before the first user scan, an empty summary
        // is returned that still marks the capability as available.
        if (users.Count == 0)
            return Task.FromResult(new DormantLicensesSummaryDto
            {
                CurrencyCode = a.CurrencyCode,
                Capability = SignInActivityGatedStatus(true)
            });

        // The current time is passed as the reference instant, so dormancy is measured against now
        // rather than against the scan time.
        var dto = LicenseCostCalculator.BuildDormantSummary(
            users,
            skuIdToPartNumber,
            a.SkuAnnualPrices,
            a.DormantLicenseThresholdDays,
            DateTime.UtcNow,
            a.CurrencyCode,
            SignInActivityGatedStatus(true));
        return Task.FromResult(dto);
    }

    // --- Scan-once data collection ---------------------------------------
    public async Task ScanAndPersistAsync(CostScope scope, Action<int, string>? onProgress = null, CancellationToken ct = default)
    {
        // A single timestamp is shared by every SKU row, every user row and the detector call, so
        // all records from one scan carry the same capture time.
        var scannedAt = DateTime.UtcNow;

        // Each half runs only with its own consent and catches its own exceptions. A failure in
        // one half still lets the other run and leaves that half's previous snapshot untouched.
        if (_auth.LicenseConsentAvailable)
        {
            onProgress?.Invoke(5, "Reading subscribed SKUs…");
            try
            {
                var graph = _auth.Create();
                var response = await graph.SubscribedSkus.GetAsync(cancellationToken: ct);
                // A null response becomes an empty list. A SKU with no SkuId maps to an empty id
                // and is then filtered out.
                var rows = (response?.Value ?? new List<Microsoft.Graph.Models.SubscribedSku>())
                    .Select(s => new M365SubscribedSkuRecord(
                        s.SkuId?.ToString() ?? "",
                        s.SkuPartNumber ?? "(unknown)",
                        s.PrepaidUnits?.Enabled ?? 0,
                        s.PrepaidUnits?.Suspended ?? 0,
                        s.PrepaidUnits?.Warning ?? 0,
                        s.ConsumedUnits ?? 0,
                        scannedAt))
                        .Where(r => !string.IsNullOrEmpty(r.SkuId))
                        .ToList();
                // SKU rows are appended, including an empty batch, whereas user rows are replaced
                // at the end of the user half. GetLatestSkuSnapshot then reads the newest capture.
                _licenseRepo.AppendSkuSnapshot(rows);
                _logger?.LogInformation("M365 license scan: persisted {Count} subscribed SKUs", rows.Count);

                // Detect license-change candidates now that the SKU snapshot is in place. Pass the same
                // scannedAt timestamp so the candidate's DetectedAtUtc aligns with the scan that found it.
                if (rows.Count > 0)
                    _detector.DetectAndRecordCandidates(scannedAt);
            }
            catch (Exception ex)
            {
                // Cancellation is also caught here, so the method goes on to the user half.
                _logger?.LogWarning(ex, "subscribedSkus scan failed - SKU snapshot not updated");
            }
        }

        if (_auth.SignInActivityConsentAvailable)
        {
            onProgress?.Invoke(40, "Reading user licenses + sign-in activity…");
            try
            {
                var graph = _auth.Create();
                var list = new List<M365UserLicenseRecord>();
                var page = await graph.Users.GetAsync(cfg =>
                {
                    // Only these fields are requested. signInActivity is the field that depends on
                    // the sign-in consent.
                    cfg.QueryParameters.Select = new[] { "id", "userPrincipalName", "assignedLicenses", "signInActivity" };
                    cfg.QueryParameters.Top = 999; // Graph page-size cap
                }, ct);
                // Each page is processed, then OdataNextLink is followed until it is absent. All
                // pages accumulate in memory before one write.
                while (page != null)
                {
                    foreach (var u in page.Value ?? new())
                    {
                        var skuIds = (u.AssignedLicenses ?? new System.Collections.Generic.List<Microsoft.Graph.Models.AssignedLicense>())
                            .Where(a => a.SkuId != null).Select(a => a.SkuId!.Value.ToString()).ToList();
                        // Users without any assigned SKU are skipped, so the stored snapshot holds
                        // only licensed users.
                        if (skuIds.Count == 0) continue;
                        // LastSignInUtc stays null when Graph returns no sign-in activity for the
                        // user.
                        list.Add(new M365UserLicenseRecord(
                            u.Id ?? "",
                            u.UserPrincipalName ?? "(unknown)",
                            u.SignInActivity?.LastSignInDateTime?.UtcDateTime,
                            skuIds,
                            scannedAt));
                    }
                    page = !string.IsNullOrEmpty(page.OdataNextLink) ? await graph.Users.WithUrl(page.OdataNextLink).GetAsync(cancellationToken: ct) : null;
                }
                // This runs only after every page has loaded. An exception during paging leaves
                // the previously stored user snapshot in place.
                _licenseRepo.ReplaceUserLicenseSnapshot(list);
                _logger?.LogInformation("M365 license scan: persisted {Count} licensed users", list.Count);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "user license/sign-in scan failed - user snapshot not updated");
            }
        }

        // Progress goes 5, 40, 100. The final report is made even when neither consent is present
        // and nothing was scanned.
        onProgress?.Invoke(100, "License scan complete");
    }
}
