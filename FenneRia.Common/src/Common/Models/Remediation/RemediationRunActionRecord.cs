namespace FenneRia.Common.Models.Remediation;

/// <summary>
/// A row of the <c>remediation_run_action</c> table — one category of action's result.
/// </summary>
/// <param name="Id">Auto-assigned table key.</param>
/// <param name="RunId">Parent ledger row.</param>
/// <param name="ActionKind">Verb vocabulary token.</param>
/// <param name="Title">One-line summary of the category, verbatim.</param>
/// <param name="ResultJson">Free-form result JSON.</param>
public sealed record RemediationRunActionRecord(
    long Id,
    string RunId,
    string ActionKind,
    string Title,
    string ResultJson);
