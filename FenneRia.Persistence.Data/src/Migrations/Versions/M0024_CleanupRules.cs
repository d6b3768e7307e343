using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Adds <c>CleanupRules</c> — the tenant-scoped user-defined cleanup
/// predicate table added by H3b2.
///
/// Seed-once behaviour: the five default rows (Archived Orphan Folder /
/// Month-old placeholders / Large Version History) are seeded by
/// <c>CleanupRuleSeed</c> at startup, NOT by the migration's <c>UpAsync</c>
/// — mirrors the <c>title-migration.csv</c> isSeeded pattern so a
/// user-deleted seed row stays deleted across restarts.
///
/// Table is small by design. Per-tenant DB, no history (parallel to
/// <c>WritePolicy</c> before its removal — mutable config with no per-row
/// history value).
/// </summary>
public sealed class M0024_CleanupRules : IDbMigration
{
    public int Version => 24;
    public string Name => "CleanupRules";
    public string Description => "Add CleanupRules table for user-defined cleanup predicates (H3b2)";
    /// <summary>
    /// This only creates the table and index; seed rows are inserted elsewhere, so Up leaves the
    /// table empty.
    /// </summary>
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // CreatedAt and UpdatedAt have no defaults, so every insert must supply them.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS CleanupRules (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                Name        TEXT    NOT NULL,
                Kind        TEXT    NOT NULL,
                ParamsJson  TEXT    NOT NULL DEFAULT '{}',
                Action      TEXT    NOT NULL DEFAULT 'Keep',
                Enabled     INTEGER NOT NULL DEFAULT 1,
                SortOrder   INTEGER NOT NULL DEFAULT 0,
                CreatedAt   TEXT    NOT NULL,
                UpdatedAt   TEXT    NOT NULL
            );
        ");

        // Enabled leads this index so enabled rules can be read already in SortOrder order.
        await context.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS idx_cleanuprules_enabled_order ON CleanupRules(Enabled, SortOrder);");
    }

    /// <summary>
    /// Dropping the table removes user-edited rules and seeds alike.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("DROP TABLE IF EXISTS CleanupRules;");
    }
}
