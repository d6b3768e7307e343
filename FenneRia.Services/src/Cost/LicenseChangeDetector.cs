using Microsoft.Extensions.Logging;
using FenneRia.Common.Models.Remediation;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Cost
{
    /// <summary>
    /// Detects license-change candidates from comparing two consecutive M365 SKU snapshots
    /// already captured by <c>M365LicenseScanJob</c> into <c>m365_subscribed_skus</c>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Detection rule (v1)</b> — a SKU's <c>prepaidEnabledUnits</c> count went DOWN between
    /// the most recent completed scan and the one immediately before it. For each such SKU an
    /// outcome row is emitted with:
    /// </para>
    /// <list type="bullet">
    ///   <item><description>outcome_kind = 4 (<see cref="RemediationOutcomeKind.Licenses"/>)</description></item>
    ///   <item><description>provenance = 1 (Declared)</description></item>
    ///   <item><description>decision_state = 0 (Pending)</description></item>
    ///   <item><description>removed_seats = the delta</description></item>
    ///   <item><description>notes = the SKU part number</description></item>
    /// </list>
    /// <para>
    /// <b>Selection control still applies.</b> Emitting an outcome ROW is purely a detection
    /// event; it does not modify Entra, does not move any licence, does not change
    /// subscription status. This method does not auto-confirm anything.
    /// </para>
    /// <para>
    /// <b>Best-effort.</b> All outcomes-write exceptions are caught and logged. No-op when
    /// either capture is empty.
    /// </para>
    /// </remarks>
    public sealed class LicenseChangeDetector
    {
        private readonly IM365LicenseRepository _licenseRepo;
        private readonly IRemediationOutcomeRepository _outcomes;
        private readonly ILogger<LicenseChangeDetector>? _logger;

        public LicenseChangeDetector(
            IM365LicenseRepository licenseRepo,
            IRemediationOutcomeRepository outcomes,
            ILogger<LicenseChangeDetector>? logger = null)
        {
            _licenseRepo = licenseRepo;
            _outcomes = outcomes;
            _logger = logger;
        }

        /// <summary>
        /// Compares the two most recent SKU captures and emits a Declared/Pending candidate
        /// for every SKU whose <c>prepaidEnabledUnits</c> count went down, since the previous
        /// scan. Skips SKUs with no decrease; skips entirely when either capture is empty.
        /// </summary>
        /// <returns>Number of candidates emitted.</returns>
        public int DetectAndRecordCandidates(DateTime scannedAtUtc)
        {
            // The latest snapshot drives the loop, so SKUs present only in the previous capture
            // are ignored; a SKU that vanished entirely never produces a candidate.
            IReadOnlyList<Common.Models.M365.M365SubscribedSkuRecord> latest = _licenseRepo.GetLatestSkuSnapshot();
            IReadOnlyList<Common.Models.M365.M365SubscribedSkuRecord> previous = _licenseRepo.GetPreviousSkuSnapshot();
            // A single capture means there is nothing to compare against, so the first scan after
            // setup always emits zero candidates.
            if (latest.Count == 0 || previous.Count == 0)
            {
                _logger?.LogDebug(
                    "LicenseChangeDetector: fewer than two SKU captures — skipping (latest={L}, previous={P})",
                    latest.Count, previous.Count);
                return 0;
            }

            // SKU ids are matched case-insensitively. ToDictionary throws if the previous capture
            // holds the same id twice under any casing, and that throw is outside the try block.
            Dictionary<string, Common.Models.M365.M365SubscribedSkuRecord> prevBySkuId =
                previous.ToDictionary(r => r.SkuId, r => r, StringComparer.OrdinalIgnoreCase);

            int emitted = 0;
            foreach (Common.Models.M365.M365SubscribedSkuRecord now in latest)
            {
                // A SKU that is new since the previous scan has no baseline and cannot show a
                // decrease.
                if (!prevBySkuId.TryGetValue(now.SkuId, out Common.Models.M365.M365SubscribedSkuRecord? prev))
                    continue;

                // Positive only when seats went down, e.g. previous 25 and latest 20 gives delta
                // 5, recorded as 5 removed seats. Increases and unchanged counts give zero or less
                // and are skipped.
                int delta = prev.PrepaidEnabledUnits - now.PrepaidEnabledUnits;
                if (delta <= 0) continue;

                // Each insert is guarded separately, so one failed write is logged and the loop
                // moves on to the remaining SKUs.
                try
                {
                    _outcomes.Insert(new RemediationOutcome
                    {
                        OccurredAtUtc = scannedAtUtc,
                        Kind = RemediationOutcomeKind.Licenses,
                        RemovedSeats = delta,
                        ReclaimedBytes = 0,
                        ItemCount = 0,
                        Provenance = SavingsProvenance.Declared,
                        DecisionState = SavingsDecisionState.Pending,
                        Notes = now.SkuPartNumber,
                    });
                    // Counted only after Insert returns, so the result reflects rows actually
                    // written rather than decreases found.
                    emitted++;
                    _logger?.LogInformation(
                        "LicenseChangeDetector: emitted Declared/Pending candidate for SKU {SkuPartNumber} — owned units decreased by {Delta} (previous={Prev}, latest={Latest})",
                        now.SkuPartNumber, delta, prev.PrepaidEnabledUnits, now.PrepaidEnabledUnits);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex,
                        "LicenseChangeDetector: failed to record candidate for SKU {SkuPartNumber} (scan itself succeeded — candidate emission is best-effort)",
                        now.SkuPartNumber);
                }
            }

            return emitted;
        }
    }
}
