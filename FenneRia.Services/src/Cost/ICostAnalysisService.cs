using FenneRia.Common.Models.Cost;
using FenneRia.Common.Models.Remediation;

namespace FenneRia.Services.Services.Cost;

/// <summary>
/// Cost analysis: overview, opportunities, license and storage summaries,
/// assumptions, SKU pricing and savings decisions.
/// </summary>
public interface ICostAnalysisService
{
    /// <summary>
    /// Composite overview for the Cost page header.
    /// </summary>
    Task<CostOverviewDto> GetOverviewAsync(CostScope scope, CancellationToken ct = default);

    /// <summary>
    /// Opportunity rows matching <paramref name="query"/>.
    /// </summary>
    Task<List<CostOpportunityDto>> GetOpportunitiesAsync(CostOpportunityQuery query, CancellationToken ct = default);

    /// <summary>
    /// Latest license summary for a scope.
    /// </summary>
    Task<LicenseSummaryDto> GetLicenseSummaryAsync(CostScope scope, CancellationToken ct = default);

    /// <summary>
    /// Storage summary for a scope, optionally including version history.
    /// </summary>
    Task<StorageCostSummaryDto> GetStorageSummaryAsync(CostScope scope, bool includeVersionHistory = false, CancellationToken ct = default);

    /// <summary>
    /// Requests consent for the license scopes. Returns true when granted.
    /// </summary>
    Task<bool> RequestLicenseConsentAsync(CancellationToken ct = default);

    /// <summary>
    /// Dormant-license candidates for a scope.
    /// </summary>
    Task<DormantLicensesSummaryDto> GetDormantLicensesAsync(CostScope scope, CancellationToken ct = default);

    /// <summary>
    /// Requests consent for sign-in activity. Returns true when granted.
    /// </summary>
    Task<bool> RequestSignInActivityConsentAsync(CancellationToken ct = default);

    /// <summary>
    /// Requests consent for usage reports. Returns true when granted.
    /// </summary>
    Task<bool> RequestUsageReportConsentAsync(CancellationToken ct = default);

    /// <summary>
    /// Cost assumptions for a scope.
    /// </summary>
    Task<CostAssumptions> GetAssumptionsAsync(CostScope scope, CancellationToken ct = default);

    /// <summary>
    /// Saves updated cost assumptions.
    /// </summary>
    Task UpdateAssumptionsAsync(CostAssumptions update, string? userId = null, CancellationToken ct = default);

    /// <summary>
    /// SKU price rows for a scope.
    /// </summary>
    Task<List<SkuPriceRowDto>> GetSkuPricingAsync(CostScope scope, CancellationToken ct = default);

    /// <summary>
    /// Sets the annual price of a SKU.
    /// </summary>
    Task SetSkuPriceAsync(string skuPartNumber, double annualPrice, CostScope scope, string? userId = null, CancellationToken ct = default);

    /// <summary>
    /// Resets SKU prices to their defaults.
    /// </summary>
    Task ResetSkuPricesToDefaultsAsync(CostScope scope, string? userId = null, CancellationToken ct = default);

    /// <summary>
    /// Queues a cost analysis for a scope. Returns the queued job's id.
    /// </summary>
    Task<string> QueueCostAnalysisAsync(CostScope scope, CancellationToken ct = default);

    /// <summary>
    /// Records a cost analysis run for a scope.
    /// </summary>
    Task RecordRunAsync(CostScope scope, string? jobId = null, CancellationToken ct = default);

    /// <summary>
    /// Savings candidates for a scope.
    /// </summary>
    Task<List<SavingsCandidateDto>> GetSavingsCandidatesAsync(CostScope scope, CancellationToken ct = default);

    /// <summary>
    /// Savings candidates that already have a decision.
    /// </summary>
    Task<List<SavingsCandidateDto>> GetDecidedSavingsAsync(CostScope scope, CancellationToken ct = default);

    /// <summary>
    /// Records a decision on a savings opportunity.
    /// </summary>
    Task RecordSavingsDecisionAsync(long outcomeId, SavingsDecisionState decision, string userId, string? reason, CancellationToken ct = default);

    /// <summary>
    /// History of decisions on a savings opportunity.
    /// </summary>
    Task<List<SavingsDecisionRowDto>> GetSavingsDecisionHistoryAsync(long outcomeId, CancellationToken ct = default);
}
