using FenneRia.Common.Models.Modules;

namespace FenneRia.Services.Services.Modules;

/// <summary>
/// Collects <see cref="NavItemDefinition"/> items from modules.
/// </summary>
public interface INavRegistry
{
    void Register(NavItemDefinition item);
    IReadOnlyList<NavItemDefinition> GetItems();
    /// <summary>
    /// Clears all items. Wrap Clear and re-registration in BeginBatch so Changed is raised once.
    /// </summary>
    void Clear();

    /// <summary>
    /// Defers <see cref="Changed"/> notifications until the returned scope is disposed.
    /// </summary>
    IDisposable BeginBatch();

    /// <summary>
    /// Not raised while a batch is open.
    /// </summary>
    event Action? Changed;
}
