/*
 * Contract for managing persisted cleanup rules keyed by long ids, each with a kind, JSON
 * parameters, an action, an enabled flag and a place in an ordering.
 */
using FenneRia.Models;

namespace FenneRia.Services.Services.Cleanup;

public interface ICleanupRulesService
{
    int MaxNameLength { get; }
    List<CleanupRule> GetAll();
    CleanupRule? GetById(long id);
    /// <summary>
    /// New rules default to no action and start enabled.
    /// </summary>
    long Create(string name, CleanupRuleKind kind, string paramsJson, CleanupRuleAction action = CleanupRuleAction.None, bool enabled = true);
    bool Update(long id, string name, CleanupRuleKind kind, string paramsJson, CleanupRuleAction action, bool enabled);
    bool Delete(long id);
    /// <summary>
    /// Takes the ids as one ordered list rather than a single rule and a target position.
    /// </summary>
    void ReorderRules(IReadOnlyList<long> orderedIds);
    bool SetEnabled(long id, bool enabled);
}
