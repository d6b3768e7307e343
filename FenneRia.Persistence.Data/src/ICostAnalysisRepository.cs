/*
 * Declares storage for cost assumptions per scope, for cost-analysis runs, and for the
 * opportunities attached to each run. SaveAnalysisRun returns the run ID that SaveOpportunities
 * and GetOpportunitiesForRun take.
 */
using FenneRia.Common.Models.Cost;
using FenneRia.Persistence.Data;
using FenneRia.Common.Models.Analytics;
using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    public interface ICostAnalysisRepository
    {
        CostAssumptions GetAssumptions(CostScope scope);
        void UpsertAssumptions(CostAssumptions assumptions, string? userId = null);

        long SaveAnalysisRun(CostAnalysisRun run);
        CostAnalysisRun GetLatestRun(CostScope scope);
        IReadOnlyList<CostAnalysisRun> GetRuns(CostScope scope, DateTime sinceUtc);

        void SaveOpportunities(
            long runId,
            IReadOnlyList<CostOpportunityDto> opportunities);
        IReadOnlyList<CostOpportunityDto> GetOpportunitiesForRun(long runId);
    }
}
