/*
 * Collects the migrations, sorts them by version, and refuses any set that is not numbered 1, 2, 3
 * and so on without gaps or duplicates. This lets position and version stand for each other in
 * every later lookup. The planner and migrator read AllMigrations and MaxVersion from it.
 * FromAssembly builds a registry by creating one instance of each concrete migration type in an
 * assembly.
 */
using System.Reflection;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Runtime;

/// <summary>
/// Registry that holds all available migrations and validates them at construction time.
/// </summary>
public sealed class MigrationRegistry : IMigrationRegistry
{
    private readonly IReadOnlyList<IDbMigration> _migrations;

    public IReadOnlyList<IDbMigration> AllMigrations => _migrations;

    /// <summary>
    /// Because the list is sorted and contiguous from 1, the last version equals the count; three
    /// migrations give 3. An empty registry gives 0.
    /// </summary>
    public int MaxVersion => _migrations.Count > 0
        ? _migrations[^1].Version
        : 0;

    public MigrationRegistry(IEnumerable<IDbMigration> migrations)
    {
        var sorted = migrations.OrderBy(m => m.Version).ToList();
        Validate(sorted);
        _migrations = sorted;
    }

    /// <summary>
    /// Scans an assembly for all migration implementations and creates a registry.
    /// </summary>
    public static MigrationRegistry FromAssembly(Assembly assembly)
    {
        // Activator.CreateInstance needs a parameterless constructor, so a migration type without
        // one makes this throw.
        var migrations = assembly.GetTypes()
            .Where(t => t is { IsAbstract: false, IsInterface: false }
                        && typeof(IDbMigration).IsAssignableFrom(t))
            .Select(t => (IDbMigration)Activator.CreateInstance(t)!)
            .ToList();

        return new MigrationRegistry(migrations);
    }

    public IDbMigration? GetByVersion(int version)
    {
        foreach (var m in _migrations)
        {
            if (m.Version == version) return m;
        }

        return null;
    }

    private static void Validate(List<IDbMigration> sorted)
    {
        // An empty set passes validation here and is refused later by MigrateAsync.
        if (sorted.Count == 0) return;

        var seen = new HashSet<int>();
        foreach (var m in sorted)
        {
            if (m.Version < 1)
            {
                throw new InvalidOperationException(
                    $"Migration '{m.Name}' has invalid version {m.Version}. Versions must be >= 1.");
            }

            // HashSet.Add returns false for a repeated version, so a second migration with version
            // 2 throws here before the gap check runs.
            if (!seen.Add(m.Version))
            {
                throw new InvalidOperationException(
                    $"Duplicate migration version {m.Version} detected.");
            }
        }

        // Versions 1, 2 and 4 fail at index 2, which expects 3 but finds 4.
        for (var i = 0; i < sorted.Count; i++)
        {
            var expected = i + 1;
            if (sorted[i].Version != expected)
            {
                throw new InvalidOperationException(
                    $"Migration version gap detected: expected version {expected} but found {sorted[i].Version}. Versions must be contiguous starting at 1.");
            }
        }
    }
}
