using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0009: Renumber JobFailureReason.Unknown from 99 to 6 for contiguous EF enum / Ref-table IDs.
///
/// IMPORTANT: Append new migrations here. Never rewrite history.
/// </summary>
public sealed class M0009_RenumberJobFailureReasonUnknown : IDbMigration
{
    public int Version => 9;
    public string Name => "RenumberJobFailureReasonUnknown";
    public string Description => "Renumber JobFailureReason.Unknown from 99 to 6 for contiguous Ref-table IDs";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Jobs are renumbered before the reference row is removed, so no job is left pointing at
        // 99 once Id 99 is gone.
        await context.ExecuteAsync(
            "UPDATE Jobs SET FailureReason = 6 WHERE FailureReason = 99");

        // The ref table's Id 6 row is not inserted here.
        await context.ExecuteAsync(
            "DELETE FROM JobFailureReasonRef WHERE Id = 99");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        throw new NotSupportedException("Enum renumber is not reversible");
    }
}
