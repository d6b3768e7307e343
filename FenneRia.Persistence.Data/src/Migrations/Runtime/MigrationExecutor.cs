/*
 * Applies a plan one step at a time, using two transactions per step on the same connection. The
 * first transaction only commits a history start row. The second runs the migration's Up or Down,
 * stores the new schema version and marks that history row successful, then commits. A failure
 * rolls back only the current step, leaving earlier steps committed; the history row is then
 * marked failed and the exception propagates, which ends the loop.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Runtime;

/// <summary>
/// Executes a migration plan transactionally, recording every attempt.
/// </summary>
public sealed class MigrationExecutor : IMigrationExecutor
{
    private readonly IMigrationHistoryRepository _history;
    private readonly ILogger _logger;

    public MigrationExecutor(IMigrationHistoryRepository history, ILogger<MigrationExecutor> logger)
    {
        _history = history;
        _logger = logger;
    }

    public async Task ExecuteAsync(
        SqliteConnection connection,
        MigrationPlan plan,
        string? backupPath,
        CancellationToken ct)
    {
        // An empty plan returns without opening any transaction or writing any history.
        if (!plan.HasSteps) return;

        _logger.LogInformation(
            "Executing {Count} migration(s) ({Direction})", plan.Steps.Count, plan.Direction);

        foreach (var step in plan.Steps)
        {
            // This check runs before the start row is written, so a refused irreversible Down
            // leaves no history entry for that step.
            if (step.Direction == MigrationDirection.Down && !step.Migration.IsReversible)
            {
                throw new InvalidOperationException(
                    $"Cannot execute Down for migration {step.Migration.Version} '{step.Migration.Name}': " +
                    "migration is marked as irreversible.");
            }

            _logger.LogInformation(
                "Running migration {Version} '{Name}' ({Direction}: {From} → {To})",
                step.Migration.Version, step.Migration.Name, step.Direction,
                step.FromVersion, step.ToVersion);

            // Record start in its own committed transaction, so the audit entry
            // survives a rollback of the migration transaction.
            long historyId;
            // The start transaction must be committed and disposed before the next
            // BeginTransaction, because a SQLite connection supports only one open transaction at
            // a time.
            using (var startTx = connection.BeginTransaction())
            {
                historyId = await _history.RecordStartAsync(
                    connection, startTx, step, backupPath, ct);
                startTx.Commit();
            }

            // Execute the migration's Up/Down within a transaction for atomicity
            using (var tx = connection.BeginTransaction())
            {
                try
                {
                    // The context carries tx, so every command the migration issues through it
                    // joins this step's transaction.
                    var context = new MigrationContext(connection, tx, _logger);

                    if (step.Direction == MigrationDirection.Up)
                    {
                        await step.Migration.UpAsync(context, ct);
                    }
                    else
                    {
                        await step.Migration.DownAsync(context, ct);
                    }

                    // The version and the success mark are written in the same transaction as the
                    // schema change. All three commit together or none do, so the stored version
                    // never gets ahead of the schema.
                    await _history.SetCurrentSchemaVersionAsync(connection, tx, step.ToVersion, ct);
                    await _history.RecordSuccessAsync(connection, tx, historyId, ct);

                    tx.Commit();
                    _logger.LogInformation(
                        "Migration {Version} '{Name}' completed successfully",
                        step.Migration.Version, step.Migration.Name);
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        ex,
                        "Migration {Version} '{Name}' failed, rolling back transaction",
                        step.Migration.Version, step.Migration.Name);
                    try
                    {
                        // A failing rollback is only logged, so it cannot hide the migration's own
                        // exception. The using block still disposes tx.
                        tx.Rollback();
                    }
                    catch (Exception rollbackEx)
                    {
                        _logger.LogWarning(
                            rollbackEx,
                            "Failed to rollback transaction for migration {Version}",
                            step.Migration.Version);
                    }

                    try
                    {
                        // The failure is recorded without a transaction, after the rollback, so
                        // the mark is not discarded along with the failed step's work.
                        await _history.RecordFailureAsync(connection, historyId, ex, ct);
                    }
                    catch (Exception logEx)
                    {
                        _logger.LogWarning(
                            logEx,
                            "Failed to record migration failure for {Version}",
                            step.Migration.Version);
                    }

                    // Rethrowing skips the remaining steps and passes the original exception to
                    // the caller.
                    throw;
                }
            }
        }
    }
}
