using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// I005/A001: index CostOpportunity(CostAnalysisRunId, Rank) so rank lookups
/// within a run ride an index instead of scanning a run's opportunities.
/// </summary>
public sealed class M0041_IndexCostOpportunityRunRank : IDbMigration
{
    public int Version => 41;
    public string Name => "IndexCostOpportunityRunRank";
    public string Description
        => "Add composite index IX_CostOpportunity_Run_Rank on CostOpportunity(CostAnalysisRunId, Rank) - I005/A001";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Leading with CostAnalysisRunId lets one run's opportunities be read in Rank order from
        // the index.
        await context.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS IX_CostOpportunity_Run_Rank ON CostOpportunity(CostAnalysisRunId, Rank);");
    }

    /// <summary>
    /// Only the index is dropped, so Down loses no data.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync(
            "DROP INDEX IF EXISTS IX_CostOpportunity_Run_Rank;");
    }
}
