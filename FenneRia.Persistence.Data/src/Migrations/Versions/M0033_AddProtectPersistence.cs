/*
 * Creates the Protect finding store. ExposureFindings is keyed by a caller-supplied text Id.
 * ApiEvidence rows point at a finding and are deleted with it. Six lookup tables of identical
 * shape hold enum values. Up runs one batch for the two main tables and their five indexes, then
 * one statement per lookup table. No rows are inserted here, so the lookup tables start empty.
 * Down drops all eight tables, evidence before findings.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Protect storage: <c>ExposureFindings</c> + <c>ApiEvidence</c>
/// plus their enum-adoption REFERENCE tables, mirroring the B1 v0.2.0 reshape
/// (<c>OverExposureFindings</c> -> <c>ExposureFindings</c>, <c>api_evidence</c>
/// -> <c>ApiEvidence</c>) onto M0021 HealthFindings-era conventions.
///
/// Purely additive create-if-not-exists; reversible in <see cref="DownAsync"/>.
/// </summary>
public sealed class M0033_AddProtectPersistence : IDbMigration
{
    /// <summary>
    /// Follows M0032 and precedes M0034, which adds PermissionGrants alongside these tables.
    /// </summary>
    public int Version => 33;
    public string Name => "AddProtectPersistence";
    public string Description => "Add Protect exposure findings + evidence + enum *Ref tables - PR-Protect B2";
    /// <summary>
    /// Every statement creates with IF NOT EXISTS, so no existing table or row is changed.
    /// </summary>
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    /// <summary>
    /// True because DownAsync drops each of the eight tables Up creates.
    /// </summary>
    public bool IsReversible => true;

    /// <summary>
    /// The main tables go first. The loop that follows only adds independent lookup tables, which
    /// hold no foreign keys to or from them.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // ExposureFindings is created before ApiEvidence because ApiEvidence's FindingId
        // references it. The Id is TEXT without AUTOINCREMENT, so inserts must supply a unique
        // value. With foreign keys enforced, deleting a finding removes its evidence rows.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS ExposureFindings (
                Id TEXT PRIMARY KEY,
                ScanRunId TEXT NOT NULL,
                RuleId TEXT NOT NULL,
                Severity INTEGER NOT NULL,
                Status INTEGER NOT NULL,
                Title TEXT NOT NULL,
                Explanation TEXT NOT NULL,
                Score INTEGER NOT NULL DEFAULT 0,
                Reliability INTEGER NOT NULL,
                RemediationSupport INTEGER NOT NULL,
                SiteId TEXT,
                DriveId TEXT,
                ItemId TEXT,
                PermissionId TEXT,
                FirstObservedAt TEXT NOT NULL,
                LastObservedAt TEXT NOT NULL,
                LimitationText TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                UpdatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );
            CREATE INDEX IF NOT EXISTS IX_ExposureFindings_Status
                ON ExposureFindings(Status);
            CREATE INDEX IF NOT EXISTS IX_ExposureFindings_Severity
                ON ExposureFindings(Severity);
            CREATE INDEX IF NOT EXISTS IX_ExposureFindings_Site
                ON ExposureFindings(SiteId);
            CREATE INDEX IF NOT EXISTS IX_ExposureFindings_Rule
                ON ExposureFindings(RuleId);

            CREATE TABLE IF NOT EXISTS ApiEvidence (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FindingId TEXT NOT NULL,
                SourceSystem TEXT NOT NULL,
                EndpointClass TEXT NOT NULL,
                ObservedAt TEXT NOT NULL,
                Reliability INTEGER NOT NULL,
                RawDetail TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (FindingId) REFERENCES ExposureFindings(Id) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_ApiEvidence_Finding
                ON ApiEvidence(FindingId);
        ");

        // B2 enum adoption ("enumize" pass): build the six NEW indirection tables
        // the StatsEnums seed (ProtectStatsEnums) backfills. Pure create-if-not-exists
        // reference rows (Id/Name/Tag/Created/Modified), no data here.
        foreach (var enumTable in new[]
        {
            "LinkScopeRef", "PermissionRoleRef", "EvidenceReliabilityRef",
            "RemediationSupportRef", "FindingSeverityRef", "FindingStatusRef",
        })
        {
            // Table names are interpolated because SQL parameters cannot stand in for identifiers.
            // Only the literal names from the array above reach this statement. Id is a plain
            // INTEGER PRIMARY KEY, so it can be set explicitly. CreatedAt and ModifiedAt have no
            // default, so every insert must supply both. A repeated Tag fails the UNIQUE
            // constraint.
            await context.ExecuteAsync($@"
                CREATE TABLE IF NOT EXISTS {enumTable} (
                    Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                    CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);");
        }
    }

    /// <summary>
    /// Removes all data in these tables. Nothing here restores it.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // ApiEvidence is dropped before ExposureFindings, the only table it references. The six
        // lookup tables have no keys, so their order does not matter.
        await context.ExecuteAsync(@"
            DROP TABLE IF EXISTS ApiEvidence;
            DROP TABLE IF EXISTS ExposureFindings;
            DROP TABLE IF EXISTS LinkScopeRef;
            DROP TABLE IF EXISTS PermissionRoleRef;
            DROP TABLE IF EXISTS EvidenceReliabilityRef;
            DROP TABLE IF EXISTS RemediationSupportRef;
            DROP TABLE IF EXISTS FindingSeverityRef;
            DROP TABLE IF EXISTS FindingStatusRef;
        ");
    }
}
