using FenneRia.Common.Models.Cost;

namespace FenneRia.Services.Services.Cost
{
    /// <summary>
    /// Pure math for the Licenses slice — no I/O, fully unit-testable. We are deliberately
    /// conservative: SKUs without a configured or seed annual price contribute NO savings.
    /// The cost row in each <see cref="SkuCostDto"/> still shows whether the price is
    /// overridden so the UI can flag it without hiding the row.
    /// </summary>
    public static class LicenseCostCalculator
    {
        /// <summary>
        /// Resolves a friendly display name for a SKU part number via the
        /// <see cref="SkuCatalog"/>.
        /// </summary>
        public static string DisplayName(string skuPartNumber) => SkuCatalog.DisplayName(skuPartNumber);

        /// <summary>
        /// Builds the per-tenant license summary. Pure projection — caller supplies SKUs
        /// already fetched from Graph plus the per-tenant price overrides.
        /// </summary>
        public static LicenseSummaryDto BuildSummary(
            IReadOnlyList<SubscribedSkuData> skus,
            IReadOnlyDictionary<string, double> skuAnnualPrices,
            string currencyCode,
            CapabilityStatusDto capability)
        {
            List<SkuCostDto> rows = skus
                .Select(s =>
                {
                    // Potential savings multiply this count by the effective price, e.g. 12
                    // unassigned seats at 240.0 a year gives 2880.0.
                    int unassigned = s.UnassignedUnits;
                    // An override is flagged only when the tenant configured a price for this part
                    // number. A seed price from the catalog does not count as overridden.
                    bool overridden = skuAnnualPrices.ContainsKey(s.SkuPartNumber);
                    double configured = EffectivePrice(s.SkuPartNumber, skuAnnualPrices);
                    return new SkuCostDto
                    {
                        SkuId = s.SkuId,
                        SkuPartNumber = s.SkuPartNumber,
                        DisplayName = DisplayName(s.SkuPartNumber),
                        PrepaidEnabledUnits = s.PrepaidEnabledUnits,
                        ConsumedUnits = s.ConsumedUnits,
                        UnassignedUnits = unassigned,
                        ConfiguredAnnualUnitPrice = configured,
                        PotentialAnnualSavings = unassigned * configured,
                        IsPriceOverridden = overridden,
                    };
                })
                .OrderByDescending(r => r.PotentialAnnualSavings)
                .ThenByDescending(r => r.ConfiguredAnnualUnitPrice > 0)
                .ThenByDescending(r => r.UnassignedUnits)
                .ToList();

            // Totals count priced SKUs only, so free or unknown SKUs do not dilute utilization or
            // inflate seat counts. The rows list still contains every SKU.
            List<SkuCostDto> priced = rows.Where(r => r.ConfiguredAnnualUnitPrice > 0).ToList();
            long totalEnabled = priced.Sum(r => r.PrepaidEnabledUnits);
            long totalConsumed = priced.Sum(r => r.ConsumedUnits);
            // Idle spend and potential savings are the same figure and fill both fields.
            double idleSpend = priced.Sum(r => r.PotentialAnnualSavings);

            return new LicenseSummaryDto
            {
                CurrencyCode = currencyCode,
                Capability = capability,
                TotalUnassignedSeats = priced.Sum(r => r.UnassignedUnits),
                TotalPotentialAnnualSavings = idleSpend,
                TotalLicensedAnnualSpend = priced.Sum(r => r.PrepaidEnabledUnits * r.ConfiguredAnnualUnitPrice),
                TotalIdleAnnualSpend = idleSpend,
                OverallUtilizationPct = totalEnabled > 0 ? totalConsumed * 100.0 / totalEnabled : 0,
                Skus = rows,
                HasAnyPriceOverride = skuAnnualPrices.Count > 0,
            };
        }

        /// <summary>
        /// A tenant override wins even when it is 0, which removes that SKU from savings. Without
        /// an override the catalog seed price is used, and a missing seed price gives 0.
        /// </summary>
        public static double EffectivePrice(string skuPartNumber, IReadOnlyDictionary<string, double> skuAnnualPrices)
            => skuAnnualPrices.TryGetValue(skuPartNumber, out double v) ? v : (SkuCatalog.SeedAnnualPrice(skuPartNumber) ?? 0d);

        /// <summary>
        /// Builds the dormant-license candidates summary. A candidate is included when:
        /// <list type="bullet">
        ///   <item>The user has at least one assigned SKU (so we can compute potential savings).</item>
        ///   <item>The user has a configured annual price OR a default seed price for at least one of those SKUs (so the savings figure is non-zero).</item>
        ///   <item>Either (a) the user has never recorded a sign-in (<c>LastSignInUtc</c> is null), OR (b) the user's last sign-in is older than <paramref name="thresholdDays"/>.</item>
        /// </list>
        /// </summary>
        public static DormantLicensesSummaryDto BuildDormantSummary(
            IReadOnlyList<DormantUserData> users,
            IReadOnlyDictionary<string, string> skuIdToPartNumber,
            IReadOnlyDictionary<string, double> skuAnnualPrices,
            int thresholdDays,
            DateTime nowUtc,
            string currencyCode,
            CapabilityStatusDto capability)
        {
            var candidates = new List<DormantLicenseCandidateDto>();
            foreach (DormantUserData u in users)
            {
                double annualCost = 0;
                var skuNames = new List<string>();
                foreach (string skuId in u.AssignedSkuIds)
                {
                    // Assigned SKUs missing from the id map are skipped silently, as are those
                    // priced at zero or less.
                    if (!skuIdToPartNumber.TryGetValue(skuId, out string? partNumber)) continue;
                    double price = EffectivePrice(partNumber, skuAnnualPrices);
                    if (price <= 0) continue;
                    annualCost += price;
                    skuNames.Add(SkuCatalog.DisplayName(partNumber));
                }
                // Users with no priced SKU are dropped before the sign-in check, so a dormant user
                // holding only free licences never appears.
                if (skuNames.Count == 0) continue;

                // The cast truncates toward zero, so 29.9 days counts as 29. A last sign-in after
                // nowUtc gives a negative value that never meets the threshold.
                int? daysSince = u.LastSignInUtc is { } last
                    ? (int?)(nowUtc - last).TotalDays
                    : null;
                if (daysSince is null || daysSince >= thresholdDays)
                {
                    candidates.Add(new DormantLicenseCandidateDto(
                        u.UserId, u.UserPrincipalName, u.LastSignInUtc, daysSince, skuNames, annualCost));
                }
            }

            // Equal costs put never-signed-in users (null days, ranked as int.MaxValue) ahead of
            // the longest-dormant users.
            List<DormantLicenseCandidateDto> sorted = candidates
                .OrderByDescending(c => c.EstimatedAnnualCost)
                .ThenByDescending(c => c.DaysSinceLastSignIn ?? int.MaxValue)
                .ToList();

            return new DormantLicensesSummaryDto
            {
                CurrencyCode = currencyCode,
                Capability = capability,
                ThresholdDays = thresholdDays,
                TotalDormantUsers = sorted.Count,
                TotalPotentialAnnualSavings = sorted.Sum(c => c.EstimatedAnnualCost),
                Candidates = sorted,
                HasAnalysis = true,
            };
        }
    }
}
