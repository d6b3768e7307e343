/*
 * Creates the Insights reporting schema: three lookup tables, each holding an id, a name and a
 * unique tag, then a fact table that points at them by integer id, then the fact table's secondary
 * indexes. Every CREATE uses IF NOT EXISTS, so running UpAsync over a schema that already has
 * these objects leaves them as they are. No rows are inserted, so the lookup tables start empty.
 * DriveId and ScanJobId on the fact table are nullable, so a row can exist without a drive or a
 * scan job.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Add the Insights reporting data model: a fact table + three reference
/// tables (GroupType / Metric / AggregateType).
///
/// Every Insights card read hits <c>AnalyticsAggregates</c> instead of
/// scanning the 286K-row drive_item table; refs are int FKs to keep the
/// fact table narrow on disk + cheap to index.
/// </summary>
public sealed class M0026_AddAnalyticsAggregates : IDbMigration
{
    public int Version => 26;
    public string Name => "AddAnalyticsAggregates";
    public string Description =>
        "Add AnalyticsAggregates fact table + 3 ref tables (GroupType / Metric / AggregateType) for the Insights reporting surface (PR-F64)";
    /// <summary>
    /// Rated non-destructive and reversible because UpAsync only adds new tables and indexes, and
    /// DownAsync removes exactly those tables.
    /// </summary>
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    /// <summary>
    /// The lookup tables are created before the fact table because its foreign keys name them. The
    /// fact table in turn names the Libraries and Jobs tables, which must already exist from
    /// earlier migrations.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // ── Reference tables ──
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS AnalyticsGroupTypeRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS AnalyticsMetricRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS AnalyticsAggregateTypeRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
        ");

        // ── Fact table ──
        // Surrogate INTEGER PK keeps the WITHOUT-ROWID penalty off this
        // table — the secondary indexes carry the access patterns the
        // Insights queries actually use.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS AnalyticsAggregates (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ScannedAtUtc TEXT NOT NULL,
                DriveId TEXT,
                ScanJobId TEXT,
                MetricRefId INTEGER NOT NULL,
                GroupTypeRefId INTEGER NOT NULL,
                GroupByReferenceId TEXT NOT NULL,
                AggregateTypeRefId INTEGER NOT NULL,
                AggregateValue REAL NOT NULL,
                DeltaFromPriorValue REAL,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE,
                FOREIGN KEY (ScanJobId) REFERENCES Jobs(JobId) ON DELETE SET NULL,
                FOREIGN KEY (MetricRefId) REFERENCES AnalyticsMetricRef(Id) ON DELETE RESTRICT,
                FOREIGN KEY (GroupTypeRefId) REFERENCES AnalyticsGroupTypeRef(Id) ON DELETE RESTRICT,
                FOREIGN KEY (AggregateTypeRefId) REFERENCES AnalyticsAggregateTypeRef(Id) ON DELETE RESTRICT
            );
        ");

        // Each index serves its leftmost prefixes too. For example, a filter on MetricRefId alone
        // can use the second index, and a filter on GroupTypeRefId plus GroupByReferenceId can use
        // the third. Rows with a NULL DriveId are still indexed by the first.
        await context.ExecuteAsync(@"
            CREATE INDEX IF NOT EXISTS IX_AnalyticsAggregates_Drive_Time
                ON AnalyticsAggregates(DriveId, ScannedAtUtc);
            CREATE INDEX IF NOT EXISTS IX_AnalyticsAggregates_Metric_Group_Time
                ON AnalyticsAggregates(MetricRefId, GroupTypeRefId, ScannedAtUtc);
            CREATE INDEX IF NOT EXISTS IX_AnalyticsAggregates_Group_Ref
                ON AnalyticsAggregates(GroupTypeRefId, GroupByReferenceId, MetricRefId, ScannedAtUtc);
        ");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // The fact table is dropped first because its RESTRICT foreign keys point at the three
        // lookup tables. With foreign keys enforced, dropping a lookup table that fact rows still
        // reference could be refused.
        await context.ExecuteAsync(@"
            DROP TABLE IF EXISTS AnalyticsAggregates;
            DROP TABLE IF EXISTS AnalyticsAggregateTypeRef;
            DROP TABLE IF EXISTS AnalyticsMetricRef;
            DROP TABLE IF EXISTS AnalyticsGroupTypeRef;
        ");
    }
}
