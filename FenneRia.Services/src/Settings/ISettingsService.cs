using FenneRia.Models;

namespace FenneRia.Services.Services.Settings;

/// <summary>
/// Backs onto the tenant settings store plus the install-scope store.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Default cache time-to-live in minutes.
    /// </summary>
    int DefaultTtlMinutes { get; }

    /// <summary>False only when the tenant preferences store could not be
    /// opened.</summary>
    bool IsTenantStoreAvailable { get; }

    /// <summary>
    /// Reads the value resolved for key from the tenant store.
    /// </summary>
    string Get(string key);
    /// <summary>
    /// The typed overloads return fallback when the value is absent or cannot be converted.
    /// </summary>
    T Get<T>(string key, T fallback);
    int GetInt(string key, int fallback = 0);
    bool GetBool(string key, bool fallback = false);

    /// <summary>
    /// All settings resolved against the active tenant store.
    /// </summary>
    IReadOnlyDictionary<string, string> GetAll();

    /// <summary>Settings resolved for one tab category.</summary>
    IReadOnlyDictionary<string, string> GetByCategory(SettingCategory category);

    /// <summary>
    /// Single validated write.
    /// </summary>
    void Set(string key, string value);

    // --- Per-tab boundary surfaces ---

    /// <summary>General-tab batch write. Returns saved keys, rejected keys,
    /// and whether the store was marked initialized.</summary>
    SettingsWriteResult SetGeneral(IDictionary<string, string> settings);

    /// <summary>Advanced-tab read: the full catalog with resolved
    /// values.</summary>
    IReadOnlyDictionary<string, AdvancedSettingDto> GetAdvancedView();

    /// <summary>Advanced-tab batch write; unknown keys come back as
    /// rejected.</summary>
    SettingsWriteResult SetAdvanced(IDictionary<string, string> settings);

    /// <summary>Advanced-tab reset: deletes every user value from the
    /// store.</summary>
    void ResetAdvanced();

    // --- Install-scope sibling store ---
    // Never mix with the per-tenant catalog above.

    string GetInstallation(string key);
    /// <summary>
    /// Reads from the install-scope store, not the tenant store.
    /// </summary>
    bool GetInstallationBool(string key, bool fallback = false);
    void SetInstallation(string key, string value);

    /// <summary>
    /// Loads every install-scope setting once, off the caller's thread; later reads through
    /// <see cref="GetInstallation"/> come from memory, and writes go to both.
    /// </summary>
    Task WarmInstallationAsync(CancellationToken ct = default);

    // --- Tenant-switch guardrails (install scope) ---

    /// <summary>Whether a tenant switch closes every open tab, and whether it warns first; both on by default.</summary>
    TenantDataGuardrailPreferences GetTenantDataGuardrails();

    /// <summary>Turns off closing the tabs on a tenant switch and records who acknowledged it.</summary>
    void DisableTenantChangeTabClosure(TenantDataGuardrailAcknowledgement acknowledgement);

    // --- Tenant database path ---

    /// <summary>The resolved tenant database folder.</summary>
    string ResolveTenantDbBasePath();
    /// <summary>
    /// True when the tenant database folder has been moved off its default location.
    /// </summary>
    bool IsTenantDbPathCustom();
    /// <summary>
    /// A pending path marks a relocation that has been requested and not yet carried out.
    /// </summary>
    string GetPendingTenantDbMigration();
    void SetPendingTenantDbMigration(string path);
    void ClearPendingTenantDbMigration();
    /// <summary>
    /// Holds the message left by a failed relocation until the matching Clear call removes it.
    /// </summary>
    string GetTenantDbMigrationError();
    void SetTenantDbMigrationError(string message);
    void ClearTenantDbMigrationError();

    // --- Session scope (in-memory, no DB) ---

    ISessionSettings Session { get; }
}
