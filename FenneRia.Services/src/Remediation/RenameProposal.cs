namespace FenneRia.Services.Services.Remediation;

/// <summary>
/// One file's pending name change, as the file-naming engine proposes it (task
/// 302) and as the recommendations page renders it (task 303) — also the shape
/// the grid's selection hands back to <see cref="IRenameExecutionService"/> on
/// approval.
///
/// A proposal is only ever a suggestion: nothing is renamed until somebody looks
/// at the before/after pairs and approves the ones they want.
/// </summary>
/// <param name="ItemId">The proposed file's id.</param>
/// <param name="CurrentName">The file's name as the tenant has it now.</param>
/// <param name="ProposedName">
/// The name the engine suggests instead — Prefix Compliance strips and Illegal
/// Character removals applied, extension kept.
/// </param>
/// <param name="ParentPath">
/// The folder the file is in. Carried for context and grouping only.
/// </param>
/// <param name="Reasons">
/// The guardrail reasons the engine produced — "prefix-compliance" and/or
/// "illegal-characters" — in rule order, so the page can say *why* this name
/// was proposed, not just show two strings.
/// </param>
public sealed record RenameProposal(
    string ItemId,
    string CurrentName,
    string ProposedName,
    string ParentPath,
    IReadOnlyList<string> Reasons);
