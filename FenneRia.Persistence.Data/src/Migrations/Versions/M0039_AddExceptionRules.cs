/*
 * Creates the ExceptionRules table and an index over (Enabled, SortOrder). Each rule has a name, a
 * Kind, a JSON parameter blob, an enabled flag and a sort position. Both statements use IF NOT
 * EXISTS, so rerunning Up changes nothing. Down always throws.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Protect-UI D1: add the ExceptionRules table — the per-tenant skip rules
/// for Protect cleanup (Legal Hold, Audit Scope, etc).
/// </summary>
public sealed class M0039_AddExceptionRules : IDbMigration
{
    public int Version => 39;
    public string Name => "AddExceptionRules";
    public string Description => "Add ExceptionRules table (Protect cleanup exceptions: Legal Hold/Audit Scope/etc) - Protect-UI D1";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // ParamsJson: kind-specific parameters. Enabled/SortOrder: lifecycle+ordering.
        await context.ExecuteAsync(
            @"
            CREATE TABLE IF NOT EXISTS ExceptionRules (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Description TEXT NOT NULL DEFAULT '',
                Kind TEXT NOT NULL,
                ParamsJson TEXT NOT NULL DEFAULT '{}',
                Enabled INTEGER NOT NULL DEFAULT 1,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL);");

        // The index leads with Enabled and then SortOrder, so a query that filters on Enabled and
        // orders by SortOrder can read rules in order straight from the index. By the column
        // defaults, a new rule is enabled (1) at position 0 with '{}' parameters unless the insert
        // says otherwise.
        await context.ExecuteAsync(
            @"CREATE INDEX IF NOT EXISTS IX_ExceptionRules_Enabled_Sort ON ExceptionRules (Enabled, SortOrder);");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
        => throw new NotSupportedException("Dropping tables is not supported in SQLite");
}
