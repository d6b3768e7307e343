using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Rename the persisted <c>defaultViewMode</c> value <c>analyze</c> → <c>assess</c>.
///
/// PR-F53 renamed the UI surface from "Analyze" to "Assess". Existing
/// per-tenant DBs that already saved the user's default-mode preference as
/// the literal string <c>"analyze"</c> in Settings would otherwise drop the
/// user's choice on the first launch with the rename in effect (the
/// <c>DefaultViewModeConverter</c> in Settings ▸ General only recognises
/// the canonical <c>assess</c> wording). One-shot rewrite via the migration
/// framework — no startup probe, no per-restart cost.
///
/// Pure UPDATE; no DDL; safe on every shape since the row only exists when
/// the user has explicitly set a default view mode.
/// </summary>
public sealed class M0025_AssessRenameViewMode : IDbMigration
{
    public int Version => 25;
    public string Name => "AssessRenameViewMode";
    public string Description => "Rename persisted defaultViewMode='analyze' to 'assess' (PR-F53)";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    /// <summary>
    /// This is reversible because it touches only the single value 'analyze'; Down maps 'assess'
    /// back.
    /// </summary>
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Matching both Key and Value makes the update idempotent; a re-run, or a row already set
        // to 'assess', changes nothing.
        await context.ExecuteAsync(@"
            UPDATE Settings
               SET Value = 'assess'
             WHERE Key = 'defaultViewMode'
               AND Value = 'analyze';
        ");
    }

    /// <summary>
    /// Down also rewrites values that were saved as 'assess' after this migration ran, not just the
    /// ones Up converted.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync(@"
            UPDATE Settings
               SET Value = 'analyze'
             WHERE Key = 'defaultViewMode'
               AND Value = 'assess';
        ");
    }
}
