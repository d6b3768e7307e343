/*
 * Creates four payload-document tables and two per-agent indexes; rollback drops the four tables.
 * Every table keys on a TEXT Id and keeps the record as JSON with one timestamp, and the two
 * evaluation tables also carry AgentId so their rows can be looked up per agent. UpAsync runs its
 * three statements in order, tables first, because each CREATE INDEX needs its table to exist
 * already.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Persistence for the Content Quality knowledge base / agent / eval loop, so
/// that knowledge bases, agent definitions, evaluation prompt sets and
/// evaluation runs survive process restart.
///
/// Each record is stored as a payload document (id + JSON snapshot + timestamp).
/// </summary>
public sealed class M0050_AddContentQualityKnowledgePersistence : IDbMigration
{
    public int Version => 50;
    public string Name => "AddContentQualityKnowledgePersistence";
    public string Description => "Add tenant-scoped Content Quality KB / agent / eval-prompt-set / eval-result tables (I010-RM001)";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS ContentQualityKnowledgebases (
                Id TEXT PRIMARY KEY,
                PayloadJson TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS ContentQualityAgents (
                Id TEXT PRIMARY KEY,
                PayloadJson TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS ContentQualityEvalPromptSets (
                Id TEXT PRIMARY KEY,
                AgentId TEXT NOT NULL,
                PayloadJson TEXT NOT NULL,
                GeneratedAtUtc TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS ContentQualityEvalResults (
                Id TEXT PRIMARY KEY,
                AgentId TEXT NOT NULL,
                PayloadJson TEXT NOT NULL,
                RunAtUtc TEXT NOT NULL
            );
            """);

        // Ordering by AgentId then RunAtUtc descending lets a query for one agent's results,
        // newest first, read them straight from the index without a separate sort.
        await context.ExecuteAsync("""
            CREATE INDEX IF NOT EXISTS IX_ContentQualityEvalResults_Agent ON ContentQualityEvalResults(AgentId, RunAtUtc DESC);
            """);

        await context.ExecuteAsync("""
            CREATE INDEX IF NOT EXISTS IX_ContentQualityEvalPromptSets_Agent ON ContentQualityEvalPromptSets(AgentId);
            """);
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // No index is dropped by name here: SQLite removes an index together with its table when
        // the table is dropped.
        return context.ExecuteAsync("""
            DROP TABLE IF EXISTS ContentQualityEvalResults;
            DROP TABLE IF EXISTS ContentQualityEvalPromptSets;
            DROP TABLE IF EXISTS ContentQualityAgents;
            DROP TABLE IF EXISTS ContentQualityKnowledgebases;
            """);
    }
}
