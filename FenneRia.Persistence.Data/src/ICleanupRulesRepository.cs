/*
 * Declares storage for cleanup rules, each with a name, kind, JSON parameters, action and enabled
 * flag, and identified by a long ID.
 */
using FenneRia.Persistence.Data;
using FenneRia.Common.Models.Analytics;
using FenneRia.Common.Models.Cost;
using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// CRUD over the CleanupRules table; this repo is just the store.
    /// </summary>
    public interface ICleanupRulesRepository
    {
        List<CleanupRule> GetAll();
        CleanupRule? GetById(long id);
        /// <summary>
        /// New rules default to the Tag action and are enabled unless told otherwise.
        /// </summary>
        long Create(string name, CleanupRuleKind kind, string paramsJson,
            CleanupRuleAction action = CleanupRuleAction.Tag, bool enabled = true);
        bool Update(long id, string name, CleanupRuleKind kind, string paramsJson,
            CleanupRuleAction action, bool enabled);
        bool Delete(long id);
        /// <summary>
        /// The new rule order is given as a list of rule IDs.
        /// </summary>
        void ReorderRules(IReadOnlyList<long> orderedIds);
        bool SetEnabled(long id, bool enabled);
    }
}
