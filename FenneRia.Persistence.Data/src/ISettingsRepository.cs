using System.Collections.Generic;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Per-tenant settings and installation-scoped settings. The two stores are separate, so a key
    /// written to one cannot be read from the other.
    /// </summary>
    public interface ISettingsRepository
    {
        /// <summary>
        /// True when the settings database (Logs/fenneria.db) opened successfully. False in
        /// degraded mode (readonly/locked); reads then return defaults and writes must be no-ops.
        /// </summary>
        bool IsStoreAvailable { get; }

        /// <summary>
        /// Fallback freshness window, in minutes, for cached index scopes.
        /// </summary>
        int DefaultTtlMinutes { get; }
        string GetSetting(string key);
        /// <summary>
        /// fallback is returned when the key is absent or its value cannot be parsed.
        /// </summary>
        int GetSettingInt(string key, int fallback = 0);
        bool GetSettingBool(string key, bool fallback = false);
        Dictionary<string, string> GetAllSettings();
        /// <summary>
        /// Check IsStoreAvailable before writing, because writes to a degraded store must have no
        /// effect.
        /// </summary>
        void SetSetting(string key, string value);
        void SetSettings(Dictionary<string, string> settings);

        // Category-aware methods — the per-tenant store. LicensingKeys
        // settings are now stored via Installation_SettingsETL instead
        // of here.
        Dictionary<string, string> GetSettingsByCategory(
            FenneRia.Models.SettingCategory category);
        /// <summary>
        /// Overload that writes into the given category of the per-tenant store.
        /// </summary>
        void SetSettings(Dictionary<string, string> settings,
            FenneRia.Models.SettingCategory category);
        void DeleteSettingsByCategory(FenneRia.Models.SettingCategory category);

        // Installation store (Installation_SettingsETL): HKCU pointers +
        // installation-scoped values like the licensing API key.
        string GetInstallationSetting(string key);
        /// <summary>
        /// Reads from the installation store, not the per-tenant store.
        /// </summary>
        bool GetInstallationSettingBool(string key, bool fallback = false);
        void SetInstallationSetting(string key, string value);
        /// <summary>Every key and value of the installation store.</summary>
        Dictionary<string, string> GetAllInstallationSettings();

        /// <summary>
        /// Resolves the per-user tenant DB base directory from the PlatformDbBasePath
        /// HKCU pointer, with a folder under %APPDATA% as the fallback. Shared path-
        /// resolution helper (used by MigrationRunnerService and
        /// DatabaseMigratorService.RunAllPendingAsync).
        /// </summary>
        string ResolveTenantDbBasePath();
    }
}
