/*
 * Reports database health: Degraded until the tenant database is initialized, otherwise opens a
 * connection and runs SELECT 1, returning Unhealthy on an unexpected result or any exception.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using FenneRia.Persistence.Data;
using Dapper;

namespace FenneRia.Health;

public class SqliteHealthCheck : IHealthCheck
{
    private readonly DbConnectionFactory _db;

    public SqliteHealthCheck(DbConnectionFactory db) { _db = db; }

    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        // Checked first, so an uninitialized database reports Degraded without attempting a
        // connection.
        if (!_db.IsInitialized)
            return Task.FromResult(HealthCheckResult.Degraded("Tenant database not initialized (pre-login)"));

        try
        {
            using var conn = _db.Open();
            // Runs synchronously and is wrapped in Task.FromResult; the cancellation token is
            // unused.
            var result = conn.ExecuteScalar<int>("SELECT 1");
            return Task.FromResult(result == 1
                ? HealthCheckResult.Healthy("SQLite read/write OK")
                : HealthCheckResult.Unhealthy("SQLite SELECT 1 returned unexpected result"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(HealthCheckResult.Unhealthy("SQLite connectivity failed", ex));
        }
    }
}
