/*
 * Reads and writes key/value settings kept in two places. One is the Settings table, reached over
 * connections from DbConnectionFactory; the other is the installation settings, which the factory
 * reads and writes itself. Reads open a short-lived connection for each call, and every Settings
 * write goes through ExecuteWrite. Batch writes run in one transaction, so a failure part-way
 * applies none of the batch. The typed getters add parsing and fallbacks on top of GetSetting.
 */
using Dapper;
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Settings CRUD backed by the SQLite Settings table.
/// </summary>
public class SettingsRepository : ISettingsRepository
{
    private readonly DbConnectionFactory _db;

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="db">Database connection factory.</param>
    public SettingsRepository(DbConnectionFactory db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public bool IsStoreAvailable => _db.IsInitialized;

    /// <inheritdoc />
    public int DefaultTtlMinutes => GetSettingInt("cacheTtlMinutes", _db.Options.TtlMinutes);

    /// <inheritdoc />
    public string? GetSetting(string key)
    {
        using var conn = _db.Open();
        return conn.ExecuteScalar<string?>(
            "SELECT Value FROM Settings WHERE Key = @Key",
            new { Key = key });
    }

    /// <inheritdoc />
    public int GetSettingInt(string key, int fallback = 0)
    {
        var value = GetSetting(key);
        // Missing keys and unparsable text both fall back: "15" gives 15, while "abc" or null
        // gives the fallback.
        return int.TryParse(value, out var result) ? result : fallback;
    }

    /// <inheritdoc />
    public bool GetSettingBool(string key, bool fallback = false)
    {
        var value = GetSetting(key);
        // Only a missing key uses the fallback. Any stored text other than "true" in any letter
        // case, such as "1" or "yes", reads as false.
        return value?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? fallback;
    }

    /// <inheritdoc />
    public Dictionary<string, string> GetAllSettings()
    {
        using var conn = _db.Open();
        var rows = conn.Query<(string Key, string Value)>("SELECT Key, Value FROM Settings");
        return rows.ToDictionary(r => r.Key, r => r.Value);
    }

    /// <inheritdoc />
    public void SetSetting(string key, string value)
    {
        // INSERT OR REPLACE deletes a clashing row before inserting. Columns not listed here, such
        // as Category, therefore take their defaults instead of keeping their old values.
        _db.ExecuteWrite(conn =>
            conn.Execute(
                "INSERT OR REPLACE INTO Settings (Key, Value) VALUES (@Key, @Value)",
                new { Key = key, Value = value }));
    }

    /// <inheritdoc />
    public void SetSettings(Dictionary<string, string> settings)
    {
        _db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();
            foreach (var (key, value) in settings)
            {
                conn.Execute(
                    "INSERT OR REPLACE INTO Settings (Key, Value) VALUES (@Key, @Value)",
                    new { Key = key, Value = value }, tx);
            }
            // Commit runs only after every row is written. An exception skips it, and disposing
            // the transaction rolls back the earlier rows.
            tx.Commit();
        });
    }

    /// <inheritdoc />
    public Dictionary<string, string> GetSettingsByCategory(SettingCategory category)
    {
        using var conn = _db.Open();
        // Category is matched by the enum's int value, the same form the category-aware
        // SetSettings writes.
        var rows = conn.Query<(string Key, string Value)>(
            "SELECT Key, Value FROM Settings WHERE Category = @Category",
            new { Category = (int)category });
        return rows.ToDictionary(r => r.Key, r => r.Value);
    }

    /// <inheritdoc />
    public void SetSettings(Dictionary<string, string> settings, SettingCategory category)
    {
        _db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();
            foreach (var (key, value) in settings)
            {
                // Works like the plain batch, but Category is written too, so each replaced key
                // ends up tagged with the given category.
                conn.Execute(
                    "INSERT OR REPLACE INTO Settings (Key, Value, Category) VALUES (@Key, @Value, @Category)",
                    new { Key = key, Value = value, Category = (int)category }, tx);
            }
            tx.Commit();
        });
    }

    /// <inheritdoc />
    public void DeleteSettingsByCategory(SettingCategory category)
    {
        _db.ExecuteWrite(conn =>
            conn.Execute(
                "DELETE FROM Settings WHERE Category = @Category",
                new { Category = (int)category }));
    }

    /// <inheritdoc />
    public string? GetInstallationSetting(string key)
    {
        return _db.GetInstallationSetting(key);
    }

    /// <inheritdoc />
    public bool GetInstallationSettingBool(string key, bool fallback = false)
    {
        var value = GetInstallationSetting(key);
        return value?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? fallback;
    }

    /// <inheritdoc />
    public void SetInstallationSetting(string key, string value)
    {
        _db.SetInstallationSetting(key, value);
    }

    /// <inheritdoc />
    public Dictionary<string, string> GetAllInstallationSettings()
    {
        // Unlike the single-key installation methods, which hand off to the factory, this method
        // queries InstallationSettings directly over the installation connection.
        using var conn = _db.OpenInstallation();
        return conn.Query<(string Key, string Value)>("SELECT Key, Value FROM InstallationSettings")
            .ToDictionary(r => r.Key, r => r.Value);
    }

    /// <inheritdoc />
    public string? ResolveTenantDbBasePath()
    {
        return _db.ResolveTenantDbBasePath();
    }
}
