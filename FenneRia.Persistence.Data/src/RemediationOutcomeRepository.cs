/*
 * Records remediation outcomes and an append-only log of decisions about each one, linked by
 * RemediationOutcomeId. Writes store timestamps as round-trip "o" text and enums as integers, and
 * return the new row id. The effective decision for an outcome is its newest history row, ordered
 * by DecidedAtUtc and then Id, falling back to the DecisionState written at insert.
 * GetCurrentDecision and QueryWithEffectiveDecision use that same order, so they agree.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using FenneRia.Common.Models.Remediation;
using FenneRia.Persistence;

namespace FenneRia.Persistence.Data;

public sealed class RemediationOutcomeRepository : IRemediationOutcomeRepository
{
    private readonly DbConnectionFactory _db;
    private readonly ILogger<RemediationOutcomeRepository>? _logger;

    public RemediationOutcomeRepository(DbConnectionFactory db,
        ILogger<RemediationOutcomeRepository>? logger = null)
    { _db = db; _logger = logger; }

    public long Insert(RemediationOutcome o)
    {
        // The INSERT and last_insert_rowid() run as one batch on the same connection, so the value
        // returned is the Id of the row just added.
        return _db.ExecuteWrite(conn =>
        {
            const string sql = @"
            INSERT INTO RemediationOutcome
                (OccurredAtUtc, DriveId, SiteId, Kind, ReclaimedBytes, RemovedSeats,
                 ItemCount, SourceOpportunityType, JobId, PerformedByUserId, Notes,
                 Provenance, DecisionState)
            VALUES
                (@OccurredAtUtc, @DriveId, @SiteId, @Kind, @ReclaimedBytes, @RemovedSeats,
                 @ItemCount, @SourceOpportunityType, @JobId, @PerformedByUserId, @Notes,
                 @Provenance, @DecisionState);
            SELECT last_insert_rowid();";
            // Kind, Provenance and DecisionState are stored as their int values, so renumbering
            // those enum members would change what existing rows mean.
            return conn.ExecuteScalar<long>(sql, new
            {
                OccurredAtUtc = o.OccurredAtUtc.ToString("o"),
                o.DriveId, o.SiteId, Kind = (int)o.Kind, o.ReclaimedBytes, o.RemovedSeats,
                o.ItemCount, o.SourceOpportunityType,
                o.JobId, o.PerformedByUserId, o.Notes,
                Provenance = (int)o.Provenance,
                DecisionState = (int)o.DecisionState,
            });
        });
    }

    public IReadOnlyList<RemediationOutcome> Query(DateTime sinceUtc)
    {
        using var conn = _db.Open();
        const string sql = @"
            SELECT Id, OccurredAtUtc, DriveId, SiteId, Kind, ReclaimedBytes, RemovedSeats,
                   ItemCount, SourceOpportunityType, JobId, PerformedByUserId, Notes,
                   Provenance, DecisionState
              FROM RemediationOutcome
             WHERE OccurredAtUtc >= @Since
             ORDER BY OccurredAtUtc DESC;";
        // The filter compares stored text against sinceUtc formatted the same way. It orders
        // chronologically only while both sides share the same round-trip format and offset.
        // Results are newest first.
        return conn.Query<RemediationOutcome>(sql, new { Since = sinceUtc.ToString("o") })
                    .ToList();
    }

    /// <summary>
    /// Adds a history row only and leaves the outcome's own DecisionState as inserted, so readers
    /// must consult history for the current state.
    /// </summary>
    public long AppendDecision(SavingsDecisionHistory d)
    {
        return _db.ExecuteWrite(conn =>
        {
            const string sql = @"
            INSERT INTO SavingsDecisionHistory
                (RemediationOutcomeId, DecisionState, DecidedAtUtc, DecidedByUserId, Reason)
            VALUES
                (@RemediationOutcomeId, @DecisionState, @DecidedAtUtc, @DecidedByUserId, @Reason);
            SELECT last_insert_rowid();";
            return conn.ExecuteScalar<long>(sql, new
            {
                d.RemediationOutcomeId,
                DecisionState = (int)d.DecisionState,
                DecidedAtUtc = d.DecidedAtUtc.ToString("o"),
                d.DecidedByUserId,
                d.Reason,
            });
        });
    }

    /// <summary>
    /// Oldest first, with Id breaking ties at equal DecidedAtUtc, so the last element equals what
    /// GetCurrentDecision returns. Returns an empty list when the outcome has no decisions.
    /// </summary>
    public IReadOnlyList<SavingsDecisionHistory> GetDecisionHistory(long outcomeId)
    {
        using var conn = _db.Open();
        const string sql = @"
            SELECT Id, RemediationOutcomeId, DecisionState, DecidedAtUtc,
                   DecidedByUserId, Reason, CreatedAt
              FROM SavingsDecisionHistory
             WHERE RemediationOutcomeId = @OutcomeId
             ORDER BY DecidedAtUtc ASC, Id ASC;";
        return conn.Query<SavingsDecisionHistory>(sql, new { OutcomeId = outcomeId }).ToList();
    }

    public SavingsDecisionHistory? GetCurrentDecision(long outcomeId)
    {
        using var conn = _db.Open();
        const string sql = @"
            SELECT Id, RemediationOutcomeId, DecisionState, DecidedAtUtc,
                   DecidedByUserId, Reason, CreatedAt
              FROM SavingsDecisionHistory
             WHERE RemediationOutcomeId = @OutcomeId
             ORDER BY DecidedAtUtc DESC, Id DESC
             LIMIT 1;";
        // Returns null when the outcome has no decision rows.
        return conn.QueryFirstOrDefault<SavingsDecisionHistory>(sql, new { OutcomeId = outcomeId });
    }

    public IReadOnlyList<RemediationOutcome> QueryWithEffectiveDecision(DateTime sinceUtc)
    {
        using var conn = _db.Open();
        // Join the latest decision from history; fall back to the base column value
        // when no decision rows exist.
        const string sql = @"
            SELECT o.Id, o.OccurredAtUtc, o.DriveId, o.SiteId, o.Kind, o.ReclaimedBytes,
                   o.RemovedSeats, o.ItemCount, o.SourceOpportunityType, o.JobId,
                   o.PerformedByUserId, o.Notes, o.Provenance,
                   COALESCE(
                       (SELECT h.DecisionState FROM SavingsDecisionHistory h
                         WHERE h.RemediationOutcomeId = o.Id
                         ORDER BY h.DecidedAtUtc DESC, h.Id DESC
                         LIMIT 1),
                       o.DecisionState
                   ) AS DecisionState
              FROM RemediationOutcome o
             WHERE o.OccurredAtUtc >= @Since
             ORDER BY o.OccurredAtUtc DESC;";
        // For example, an outcome given two decisions at the same DecidedAtUtc reports the state
        // from the one with the higher Id.
        return conn.Query<RemediationOutcome>(sql, new { Since = sinceUtc.ToString("o") })
                   .ToList();
    }
}
