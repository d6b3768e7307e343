using System;
using System.Collections.Generic;
using FenneRia.Common.Models.Remediation;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Persistence for the remediation-outcome ledger (<see cref="RemediationOutcome"/> and
    /// <see cref="SavingsDecisionHistory"/>) and for the temporal log-query Savings Calculator.
    /// Schema v59.
    /// </summary>
    public interface IRemediationOutcomeRepository
    {
        // Captures a finalized remediation fire and returns its new id
        long Insert(RemediationOutcome outcome);

        // Returns all outcomes with LoggedAtUtc >= sinceUtc, ordered by LoggedAtUtc descending.
        // Carries the legacy DecisionConfirmed flag only; the v61 decision log is folded in by
        // the Savings Calculator.
        IReadOnlyList<RemediationOutcome> Query(DateTime sinceUtc);

        // Appends one decision transition to an outcome's log and returns its id. The log is
        // never overwritten — the chain is pinned by previous_decision_id.
        long AppendDecision(SavingsDecisionHistory decision);

        // Returns an outcome's full decision log, newest first.
        IReadOnlyList<SavingsDecisionHistory> GetDecisionHistory(long outcomeId);

        // Returns the latest decision for an outcome, or null when it has never been decided.
        SavingsDecisionHistory GetCurrentDecision(long outcomeId);

        // Returns all outcomes with LoggedAtUtc >= sinceUtc, newest first, each carrying its
        // current effective decision. Feeds the extracted CalculateFromOperationLog engine.
        IReadOnlyList<RemediationOutcome> QueryWithEffectiveDecision(DateTime sinceUtc);
    }
}
