using FenneRia.Persistence.Data;
using FenneRia.Models;

namespace FenneRia.Services.Services.Cleanup;

/// <summary>
/// CRUD over the <c>cleanup_rules</c> table. Pure wrapper over
/// <see cref="ICleanupRulesRepository"/> — no business logic, but a service boundary so
/// callers don't depend on persistence directly.
/// </summary>
public sealed class CleanupRulesService : ICleanupRulesService
{
    private readonly ICleanupRulesRepository _repo;

    public CleanupRulesService(ICleanupRulesRepository repo)
    {
        _repo = repo;
    }

    /// <summary>
    /// Fixed limit for rule names; this service does not enforce it, so callers must check it
    /// themselves.
    /// </summary>
    public int MaxNameLength => 200;

    public List<CleanupRule> GetAll() => _repo.GetAll();

    public CleanupRule? GetById(long id) => _repo.GetById(id);

    /// <summary>
    /// New rules default to enabled with no action.
    /// </summary>
    public long Create(string name, CleanupRuleKind kind, string paramsJson,
                       CleanupRuleAction action = CleanupRuleAction.None, bool enabled = true)
        => _repo.Create(name, kind, paramsJson, action, enabled);

    public bool Update(long id, string name, CleanupRuleKind kind, string paramsJson,
                       CleanupRuleAction action, bool enabled)
        => _repo.Update(id, name, kind, paramsJson, action, enabled);

    public bool Delete(long id) => _repo.Delete(id);

    /// <summary>
    /// The list gives the new order by rule ID; how unknown or omitted IDs are handled depends on
    /// the repository.
    /// </summary>
    public void ReorderRules(IReadOnlyList<long> orderedIds) => _repo.ReorderRules(orderedIds);

    public bool SetEnabled(long id, bool enabled) => _repo.SetEnabled(id, enabled);
}
