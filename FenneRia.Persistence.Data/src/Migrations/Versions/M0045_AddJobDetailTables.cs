/*
 * Creates a two-level failure ledger. JobDetail rows tie a run (RunSequence, default 1) to a job
 * in Jobs. Each JobDetailItem row records one item outcome and links to the job, to its JobDetail
 * row and to a status in JobDetailItemStatusRef. The indexes serve lookups by job and run, by job
 * in Id order, and by detail row. Down drops both tables along with all their rows.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// F008/A001: per-item failure ledger — JobDetail groups item outcomes per
/// job run, JobDetailItem records each failure (StatusId RESTRICT-FK to
/// JobDetailItemStatusRef; JobId/JobDetailId CASCADE from Jobs(JobId)/JobDetail(Id)).
/// </summary>
public sealed class M0045_AddJobDetailTables : IDbMigration
{
    public int Version => 45;
    public string Name => "AddJobDetailTables";
    public string Description
        => "Add JobDetail + JobDetailItem per-item failure ledger (FKs to Jobs CASCADE; StatusId -> JobDetailItemStatusRef RESTRICT)";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Id is TEXT with no default, so nothing here generates it and each insert must supply it.
        // When SQLite foreign-key enforcement is on, deleting a job cascades to its JobDetail
        // rows.
        await context.ExecuteAsync(
            @"
            CREATE TABLE IF NOT EXISTS JobDetail (
                Id TEXT PRIMARY KEY,
                JobId TEXT NOT NULL,
                RunSequence INTEGER NOT NULL DEFAULT 1,
                StartedAt TEXT NOT NULL,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (JobId) REFERENCES Jobs(JobId) ON DELETE CASCADE);");

        await context.ExecuteAsync(
            @"CREATE INDEX IF NOT EXISTS IX_JobDetail_Job ON JobDetail(JobId, RunSequence);");

        // Items cascade from both Jobs and JobDetail, so removing either parent clears them.
        // StatusId uses RESTRICT, which blocks deleting a status row that items still reference.
        await context.ExecuteAsync(
            @"
            CREATE TABLE IF NOT EXISTS JobDetailItem (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                JobId TEXT NOT NULL,
                JobDetailId TEXT NOT NULL,
                StatusId INTEGER NOT NULL,
                ItemKey TEXT NOT NULL,
                ItemName TEXT,
                ErrorMessage TEXT,
                OccurredAt TEXT NOT NULL,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (JobId)       REFERENCES Jobs(JobId)                ON DELETE CASCADE,
                FOREIGN KEY (JobDetailId) REFERENCES JobDetail(Id)              ON DELETE CASCADE,
                FOREIGN KEY (StatusId)    REFERENCES JobDetailItemStatusRef(Id) ON DELETE RESTRICT);");

        // Id is AUTOINCREMENT, so the (JobId, Id) index lists a job's items in insertion order.
        await context.ExecuteAsync(
            @"CREATE INDEX IF NOT EXISTS IX_JobDetailItem_Job ON JobDetailItem(JobId, Id);");

        await context.ExecuteAsync(
            @"CREATE INDEX IF NOT EXISTS IX_JobDetailItem_Detail ON JobDetailItem(JobDetailId);");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // The child table is dropped first, so no JobDetailItem rows still point at JobDetail when
        // JobDetail is dropped.
        await context.ExecuteAsync("DROP TABLE IF EXISTS JobDetailItem;");
        await context.ExecuteAsync("DROP TABLE IF EXISTS JobDetail;");
    }
}
