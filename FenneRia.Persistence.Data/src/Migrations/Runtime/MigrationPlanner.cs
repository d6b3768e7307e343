/*
 * Turns a current and a target schema version into an ordered list of single-version steps over
 * the given migrations. An upgrade applies migration v to go from v-1 to v; a downgrade undoes
 * migration v to go from v to v-1. The option bounds, the presence of each migration and
 * reversibility are all checked while the list is built, so a plan that cannot finish is refused
 * before any step runs.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Runtime;

/// <summary>
/// Computes an ordered migration plan based on current and target schema versions.
/// </summary>
public sealed class MigrationPlanner : IMigrationPlanner
{
    private readonly MigrationOptions _options;

    public MigrationPlanner(MigrationOptions options)
    {
        _options = options;
    }

    public MigrationPlan BuildPlan(
        int currentVersion,
        int targetVersion,
        IReadOnlyList<IDbMigration> migrations)
    {
        // This is tested before the range checks, so equal versions always give an empty plan,
        // whatever their value.
        if (currentVersion == targetVersion)
        {
            return MigrationPlan.Empty;
        }

        if (currentVersion < 0)
        {
            throw new InvalidOperationException(
                $"Current schema version {currentVersion} is invalid.");
        }

        if (targetVersion < 1)
        {
            throw new InvalidOperationException(
                $"Target schema version {targetVersion} is invalid.");
        }

        var direction = currentVersion < targetVersion
            ? MigrationDirection.Up
            : MigrationDirection.Down;

        var steps = new List<MigrationStep>();
        if (direction == MigrationDirection.Up)
        {
            // The minus one lets a database just below the minimum be upgraded. With the minimum
            // at 1, a fresh database at 0 passes; with the minimum at 3, version 2 passes and
            // version 1 throws.
            if (currentVersion < _options.MinimumSupportedSchemaVersion - 1)
            {
                throw new InvalidOperationException(
                    $"Current schema version {currentVersion} is below the minimum supported version {_options.MinimumSupportedSchemaVersion}. Manual intervention required.");
            }

            // From 2 to 4 this builds (migration 3, 2→3) and (migration 4, 3→4).
            for (var v = currentVersion + 1; v <= targetVersion; v++)
            {
                var migration = FindMigration(migrations, v);
                steps.Add(new MigrationStep(migration, MigrationDirection.Up, v - 1, v));
            }
        }
        else
        {
            // The target is the lowest version kept. With a minimum of 2, a downgrade to 2 is
            // allowed and a downgrade to 1 throws.
            if (targetVersion < _options.MinimumRollbackSchemaVersion)
            {
                throw new InvalidOperationException(
                    $"Cannot downgrade to schema version {targetVersion}. Minimum rollback version is {_options.MinimumRollbackSchemaVersion}.");
            }

            // From 5 to 3 this builds (migration 5, 5→4) and (migration 4, 4→3); migration 3
            // itself is not undone. One irreversible migration in range refuses the whole plan.
            for (var v = currentVersion; v > targetVersion; v--)
            {
                var migration = FindMigration(migrations, v);
                if (!migration.IsReversible)
                {
                    throw new InvalidOperationException(
                        $"Cannot downgrade past migration {v} ('{migration.Name}'): it is marked as irreversible.");
                }
                steps.Add(new MigrationStep(migration, MigrationDirection.Down, v, v - 1));
            }
        }

        return new MigrationPlan(steps, direction);
    }

    /// <summary>
    /// Searches the list in order, returns the first migration with a matching version, and throws
    /// when none matches.
    /// </summary>
    private static IDbMigration FindMigration(IReadOnlyList<IDbMigration> migrations, int version)
    {
        foreach (var m in migrations)
        {
            if (m.Version == version) return m;
        }

        throw new InvalidOperationException($"Migration version {version} not found in registry.");
    }
}
