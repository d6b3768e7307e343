/*
 * Wraps one SQLite connection and its open transaction so that migration code can inspect the
 * schema and run Dapper commands inside that same transaction. Every helper passes Transaction
 * explicitly. Microsoft.Data.Sqlite refuses a command on a connection with a pending transaction
 * unless the command carries it, so this is what keeps the checks and changes of one migration
 * inside one atomic unit.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace FenneRia.Persistence.Data.Migrations.Abstractions;

/// <summary>
/// Context passed to migration Up/Down methods, giving access to the active connection and transaction.
/// </summary>
public sealed class MigrationContext
{
    public SqliteConnection Connection { get; }
    public SqliteTransaction Transaction { get; }
    public ILogger Logger { get; }

    public MigrationContext(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ILogger logger)
    {
        Connection = connection;
        Transaction = transaction;
        Logger = logger;
    }

    public bool TableExists(string name)
    {
        // Counting matching sqlite_master rows gives 0 rather than an error when the table is
        // absent, and any positive count means it exists.
        return Connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@name;",
            new { name }, transaction: Transaction) > 0;
    }

    public bool ColumnExists(string table, string column)
    {
        var cols = Connection.Query<string>(
            "SELECT name FROM pragma_table_info(@table);",
            new { table }, transaction: Transaction);
        // Matching ignores case, so a query for "Name" finds a column declared as "name".
        return cols.Any(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase));
    }

    public bool IndexExists(string name)
    {
        return Connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name=@name;",
            new { name }, transaction: Transaction) > 0;
    }

    public Task<int> ExecuteAsync(string sql, object? param = null)
    {
        return Connection.ExecuteAsync(sql, param, transaction: Transaction);
    }

    public Task<T?> ExecuteScalarAsync<T>(string sql, object? param = null)
    {
        return Connection.ExecuteScalarAsync<T>(sql, param, transaction: Transaction);
    }

    public Task<IEnumerable<T>> QueryAsync<T>(string sql, object? param = null)
    {
        return Connection.QueryAsync<T>(sql, param, transaction: Transaction);
    }
}
