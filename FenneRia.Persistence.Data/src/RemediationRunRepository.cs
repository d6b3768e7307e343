/*
 * Stores remediation runs in SQLite through Dapper, along with each run's action list and an undo
 * ledger, and reads them back as records. A run row is upserted by RunId. Its actions are replaced
 * as a whole set on each save, while ledger entries are only ever appended. Timestamps are written
 * as UTC round-trip strings and parsed back on read, and the private RunRow class carries the raw
 * column values from the query to Map. Writes go through the factory's ExecuteWrite, and each read
 * opens its own connection and disposes it on return.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using FenneRia.Common.Models.Remediation;

namespace FenneRia.Persistence.Data;

public sealed class RemediationRunRepository : IRemediationRunRepository
{
    private readonly DbConnectionFactory _db;

    /// <summary>
    /// Exposes the page cap through the interface, so callers can learn the largest limit GetRuns
    /// will honour.
    /// </summary>
    public int MaxHistoryPageSize => RemediationRunRepository.MaxRunPageSize;
    public const int MaxRunPageSize = 500;

    public RemediationRunRepository(DbConnectionFactory db)
    {
        _db = db;
    }

    public void SaveRun(RemediationRunRecord run)
    {
        // A null run or a blank RunId returns quietly without writing anything.
        if (run is null || string.IsNullOrWhiteSpace(run.RunId)) return;

        // Upsert keyed on RunId: a second save of the same run overwrites every column, so saving
        // a run twice leaves one row holding the later values.
        _db.ExecuteWrite(conn => conn.Execute(
            """
            INSERT INTO RemediationRuns
                (RunId, Name, StartedUtc, FinishedUtc, RunBy, ScoreBefore, ScoreAfter,
                 ItemsChanged, ReclaimedBytes, Failures, Status)
            VALUES
                (@RunId, @Name, @StartedUtc, @FinishedUtc, @RunBy, @ScoreBefore, @ScoreAfter,
                 @ItemsChanged, @ReclaimedBytes, @Failures, @Status)
            ON CONFLICT(RunId) DO UPDATE SET
                Name = excluded.Name,
                StartedUtc = excluded.StartedUtc,
                FinishedUtc = excluded.FinishedUtc,
                RunBy = excluded.RunBy,
                ScoreBefore = excluded.ScoreBefore,
                ScoreAfter = excluded.ScoreAfter,
                ItemsChanged = excluded.ItemsChanged,
                ReclaimedBytes = excluded.ReclaimedBytes,
                Failures = excluded.Failures,
                Status = excluded.Status;
            """,
            new
            {
                run.RunId,
                run.Name,
                StartedUtc = Format(run.StartedUtc),
                FinishedUtc = run.FinishedUtc.HasValue ? Format(run.FinishedUtc.Value) : null,
                run.RunBy,
                run.ScoreBefore,
                run.ScoreAfter,
                run.ItemsChanged,
                run.ReclaimedBytes,
                run.Failures,
                run.Status
            }));
    }

    public void SaveActions(string runId, IEnumerable<RemediationRunActionRecord> actions)
    {
        if (string.IsNullOrWhiteSpace(runId)) return;

        // Null actions are dropped and null text fields become empty strings. The rows are built
        // before the write, so the lambda only runs SQL.
        var rows = (actions ?? []).Where(a => a is not null).Select(a => new
        {
            RunId = runId,
            ActionKind = a.ActionKind ?? string.Empty,
            Title = a.Title ?? string.Empty,
            ResultJson = a.ResultJson ?? string.Empty
        }).ToList();

        // The cast selects the ExecuteWrite overload that takes an Action<SqliteConnection> for
        // this statement-bodied lambda.
        _db.ExecuteWrite((Action<SqliteConnection>)(conn =>
        {
            // Delete and insert share one transaction, so the old action set is replaced only if
            // the whole new set is written before Commit.
            using var tx = conn.BeginTransaction();
            conn.Execute(
                "DELETE FROM RemediationRunActions WHERE RunId = @RunId;",
                new { RunId = runId },
                tx);

            // With no rows, only the delete commits, so passing an empty or null list clears the
            // run's actions.
            if (rows.Count > 0)
            {
                // Dapper runs this insert once for each element of rows.
                conn.Execute(
                    """
                    INSERT INTO RemediationRunActions (RunId, ActionKind, Title, ResultJson)
                    VALUES (@RunId, @ActionKind, @Title, @ResultJson);
                    """,
                    rows,
                    tx);
            }

            tx.Commit();
        }));
    }

    public void AppendLedger(string runId, IEnumerable<RemediationUndoLedgerEntry> entries)
    {
        if (string.IsNullOrWhiteSpace(runId)) return;

        // Entries with a blank Kind are dropped. Nothing is deleted first, so repeated calls add
        // to the ledger rather than replace it.
        var rows = (entries ?? [])
            .Where(e => e is not null && !string.IsNullOrWhiteSpace(e.Kind))
            .Select(e => new
            {
                RunId = runId,
                ItemId = e.ItemId ?? string.Empty,
                e.Kind,
                PayloadJson = e.PayloadJson ?? string.Empty
            })
            .ToList();
        // Avoids opening a write when every entry was filtered out.
        if (rows.Count == 0) return;

        _db.ExecuteWrite(conn => conn.Execute(
            """
            INSERT INTO RemediationUndoLedger (RunId, ItemId, Kind, PayloadJson)
            VALUES (@RunId, @ItemId, @Kind, @PayloadJson);
            """,
            rows));
    }

    public IReadOnlyList<RemediationRunRecord> GetRuns(int limit = 50)
    {
        // Clamps the page size: 0 or -5 become 1, 800 becomes 500, and 50 stays 50.
        var boundedLimit = limit <= 0 ? 1 : Math.Min(limit, RemediationRunRepository.MaxRunPageSize);
        using var conn = _db.Open();
        // Format writes StartedUtc as a UTC round-trip string of fixed shape, so text order
        // matches time order. RunId breaks ties so the order is stable.
        var rows = conn.Query<RunRow>(
            """
            SELECT RunId, Name, StartedUtc, FinishedUtc, RunBy, ScoreBefore, ScoreAfter,
                   ItemsChanged, ReclaimedBytes, Failures, Status
              FROM RemediationRuns
             ORDER BY StartedUtc DESC, RunId DESC
             LIMIT @Limit;
            """,
            new { Limit = boundedLimit });
        return rows.Select(Map).ToList();
    }

    public RemediationRunRecord? GetRun(string runId)
    {
        if (string.IsNullOrWhiteSpace(runId)) return null;

        using var conn = _db.Open();
        var row = conn.QuerySingleOrDefault<RunRow>(
            """
            SELECT RunId, Name, StartedUtc, FinishedUtc, RunBy, ScoreBefore, ScoreAfter,
                   ItemsChanged, ReclaimedBytes, Failures, Status
              FROM RemediationRuns
             WHERE RunId = @RunId;
            """,
            new { RunId = runId });
        if (row is null) return null;

        // Actions are read on the same open connection and ordered by their Id.
        var actions = conn.Query<RemediationRunActionRecord>(
            """
            SELECT Id, RunId, ActionKind, Title, ResultJson
              FROM RemediationRunActions
             WHERE RunId = @RunId
             ORDER BY Id;
            """,
            new { RunId = runId }).ToList();

        // Map leaves Actions unset, so the with-expression attaches the list here. GetRuns returns
        // records without actions.
        return Map(row) with { Actions = actions };
    }

    public IReadOnlyList<RemediationUndoLedgerEntry> GetLedger(string runId, string? kind = null)
    {
        if (string.IsNullOrWhiteSpace(runId)) return [];

        using var conn = _db.Open();
        // A blank kind is sent as null, which makes the @Kind IS NULL branch match every kind for
        // the run.
        var rows = conn.Query<RemediationUndoLedgerEntry>(
            """
            SELECT Id, RunId, ItemId, Kind, PayloadJson
              FROM RemediationUndoLedger
             WHERE RunId = @RunId
               AND (@Kind IS NULL OR Kind = @Kind)
             ORDER BY Id;
            """,
            new
            {
                RunId = runId,
                Kind = string.IsNullOrWhiteSpace(kind) ? null : kind
            });
        return rows.ToList();
    }

    private static string Format(DateTimeOffset value)
    {
        // Converts to UTC before formatting, so a value at +02:00 is stored with a +00:00 suffix
        // and a clock time two hours earlier.
        return value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    }

    private static DateTimeOffset Parse(string value)
    {
        // Unparseable text yields DateTimeOffset.MinValue rather than throwing, so one bad row
        // does not fail a whole list.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;
    }

    private static RemediationRunRecord Map(RunRow row)
    {
        return new RemediationRunRecord
        {
            RunId = row.RunId,
            Name = row.Name ?? string.Empty,
            StartedUtc = Parse(row.StartedUtc),
            FinishedUtc = string.IsNullOrWhiteSpace(row.FinishedUtc) ? null : Parse(row.FinishedUtc),
            RunBy = row.RunBy ?? string.Empty,
            ScoreBefore = row.ScoreBefore,
            ScoreAfter = row.ScoreAfter,
            ItemsChanged = row.ItemsChanged,
            ReclaimedBytes = row.ReclaimedBytes,
            Failures = row.Failures,
            Status = row.Status ?? string.Empty
        };
    }

    /// <summary>
    /// Raw column shape for RemediationRuns as Dapper fills it. Timestamps stay as text until Map
    /// parses them, and the score columns stay nullable.
    /// </summary>
    private sealed class RunRow
    {
        public string RunId { get; init; } = string.Empty;
        public string? Name { get; init; }
        public string StartedUtc { get; init; } = string.Empty;
        public string? FinishedUtc { get; init; }
        public string? RunBy { get; init; }
        public int? ScoreBefore { get; init; }
        public int? ScoreAfter { get; init; }
        public int ItemsChanged { get; init; }
        public long ReclaimedBytes { get; init; }
        public int Failures { get; init; }
        public string? Status { get; init; }
    }
}
