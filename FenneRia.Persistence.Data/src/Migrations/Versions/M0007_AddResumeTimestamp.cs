using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0007: Add ResumeTimestamp column to IndexedScopes for timestamp-based delta fallback.
/// When Graph rejects a deltaLink with invalid_state, the scanner can resume using
/// @microsoft.graph.delta.EndDateTime instead of a fresh full scan.
///
/// IMPORTANT: Append new migrations here. Never rewrite history.
/// </summary>
public sealed class M0007_AddResumeTimestamp : IDbMigration
{
    public int Version => 7;
    public string Name => "AddResumeTimestamp";
    public string Description => "Add ResumeTimestamp to IndexedScopes for timestamp-based delta fallback";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Add column only if it doesn't already exist (guard for partial retry scenarios)
        var cols = await context.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM pragma_table_info('IndexedScopes') WHERE name = 'ResumeTimestamp'");

        if (cols == 0)
        {
            await context.ExecuteAsync(
                "ALTER TABLE IndexedScopes ADD COLUMN ResumeTimestamp TEXT");
        }
    }

    /// <summary>
    /// Marked not reversible, so this path is expected never to run; it throws rather than silently
    /// leaving the column behind.
    /// </summary>
    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        throw new NotSupportedException("Removing columns is not supported in SQLite");
    }
}
