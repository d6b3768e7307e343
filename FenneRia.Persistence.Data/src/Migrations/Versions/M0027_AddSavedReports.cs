using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Introduces the SavedReports table that backs the Report
/// Explorer's save/load shelf. One row per named report; the dimension
/// + measures + filter are stashed as JSON blobs so the schema doesn't
/// have to evolve every time a new measure or filter predicate is
/// added.
/// </summary>
public sealed class M0027_AddSavedReports : IDbMigration
{
    public int Version => 27;
    public string Name => "AddSavedReports";
    public string Description =>
        "Add SavedReports table for the Report Explorer save/load shelf (PR-F70)";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    /// <summary>
    /// The foreign key to AnalyticsGroupTypeRef uses ON DELETE RESTRICT, so a dimension row cannot
    /// be deleted while any saved report still points at it. UNIQUE on Name means saving a second
    /// report under an existing name fails unless the caller updates the row instead.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Name is the primary
        // identifier the UI uses; the PK keeps row identity stable
        // across renames.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS SavedReports (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL UNIQUE,
                DimensionRefId INTEGER NOT NULL,
                MeasuresJson TEXT NOT NULL,
                FilterJson TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (DimensionRefId) REFERENCES AnalyticsGroupTypeRef(Id) ON DELETE RESTRICT
            );
        ");
    }

    /// <summary>
    /// Dropping SavedReports loses every saved report; nothing else in these migrations references
    /// the table, so the drop has no ordering dependency.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync(@"
            DROP TABLE IF EXISTS SavedReports;
        ");
    }
}
