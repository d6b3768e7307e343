using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Persist the analyzed ScopePath beside existing snapshot/score rows.
/// DriveAnalytics already records its owning job, so it is backfilled from
/// that job's scope path. ReadinessScores has only DriveId plus a write-time
/// timestamp, so legacy rows choose the earliest later analytics snapshot for
/// the same drive. Rows without such a snapshot stay null.
/// </summary>
public sealed class M0051_AddAnalysisScopeProvenance : IDbMigration
{
    public int Version => 51;
    public string Name => "AddAnalysisScopeProvenance";

    public string Description
        => "Add durable ScopePath provenance to DriveAnalytics and ReadinessScores";

    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        if (!context.ColumnExists("DriveAnalytics", "ScopePath"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE DriveAnalytics ADD COLUMN ScopePath TEXT;");
        }

        if (!context.ColumnExists("ReadinessScores", "ScopePath"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE ReadinessScores ADD COLUMN ScopePath TEXT;");
        }

        // This runs on every Up and overwrites ScopePath for each row that has a JobId. NULLIF
        // turns an empty job scope into NULL. A JobId with no matching Jobs row also leaves NULL.
        await context.ExecuteAsync("""
            UPDATE DriveAnalytics
            SET ScopePath = (
                SELECT NULLIF(j.ScopePath, '') FROM Jobs j
                WHERE j.JobId = DriveAnalytics.JobId
            )
            WHERE JobId IS NOT NULL;
            """);

        // Choose the first analytics snapshot recorded at-or-after a legacy
        // score for the same drive. The equality boundary intentionally
        // includes score-then-analytics persistence paths where both rows get
        // the identical timestamp from one scan recorder invocation.
        //
        // Rows with no later analytics snapshot remain NULL.
        await context.ExecuteAsync("""
            UPDATE ReadinessScores
            SET ScopePath = (
                SELECT da.ScopePath
                FROM DriveAnalytics da
                WHERE da.DriveId = ReadinessScores.DriveId
                  AND da.ComputedAt >= ReadinessScores.ScoredAt
                ORDER BY da.ComputedAt
                LIMIT 1
            );
            """);

        await context.ExecuteAsync(
            """
            CREATE INDEX IF NOT EXISTS IX_DriveAnalytics_DriveScopeLatest
            ON DriveAnalytics (DriveId, ScopePath, ComputedAt DESC);
            """);

        await context.ExecuteAsync(
            """
            CREATE INDEX IF NOT EXISTS IX_ReadinessScores_DriveScope
            ON ReadinessScores (DriveId, ScopePath, ScoredAt DESC);
            """);
    }

    /// <summary>
    /// Indexes are dropped before the columns they cover, because SQLite refuses to DROP COLUMN on
    /// a column that an index still uses.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync(
            "DROP INDEX IF EXISTS IX_ReadinessScores_DriveScope;");
        await context.ExecuteAsync(
            "DROP INDEX IF EXISTS IX_DriveAnalytics_DriveScopeLatest;");

        if (context.ColumnExists("ReadinessScores", "ScopePath"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE ReadinessScores DROP COLUMN ScopePath;");
        }

        if (context.ColumnExists("DriveAnalytics", "ScopePath"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE DriveAnalytics DROP COLUMN ScopePath;");
        }
    }
}
