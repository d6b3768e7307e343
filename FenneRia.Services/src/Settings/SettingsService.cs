/*
 * Wraps a settings repository for three kinds of values: general tenant settings, advanced
 * settings checked against a schema, and install-scope settings. General reads and writes go
 * straight to the repository. The typed Get<T> converts the stored string and returns the caller's
 * fallback instead of throwing, and SetGeneral writes only keys from a fixed allowlist. Advanced
 * writes are checked against a table of type and range definitions and saved in one batch, and a
 * new log level is also pushed to the log-level controller. Install-scope reads go to the
 * repository until WarmInstallationAsync has copied every install setting into memory; after that,
 * GetInstallation and GetInstallationBool read only that copy.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Settings;

public sealed class SettingsService : ISettingsService
{
    /// <summary>
    /// The complete allowlist of keys <see cref="SetGeneral"/> will persist. Configuration-section
    /// keys (e.g. "Updates:CheckIntervalHours") are not listed here; they are written through
    /// <see cref="SetAdvanced"/>.
    /// </summary>
    private static readonly HashSet<string> AllowedGeneralKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "theme",
        "fetchLimit",
        "deltaPageSize",
        "parallelDelta",
        "cacheTtlMinutes",
        "autoUpdate",
        "onboardingCompleted",
        "defaultViewMode",
        "defaultIntelligenceTab",
        "includeMetadata",
        "firstRunPersona",
        "dismissedOrientations",
        "toursSeen",
        "uiMode",
        "previewAutoLoad",
        "previewAutoLoadTypes",
        "previewMaxSizeBytes",
        "displayTimeZone",
        "displayTimeFormat",
    };

    private readonly ISettingsRepository _repo;
    private readonly IConfiguration _configuration;
    private readonly ILogLevelController _logLevel;
    /// <summary>Install-scope values once <see cref="WarmInstallationAsync"/> has loaded them.</summary>
    private readonly ConcurrentDictionary<string, string> _installation = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only after the warm-up loop has finished, so readers never switch to a half-filled
    /// cache. It is volatile so that other threads see the switch; until it is true, every install
    /// read hits the repository.
    /// </summary>
    private volatile bool _installationWarm;

    public SettingsService(
        ISettingsRepository repo,
        IConfiguration configuration,
        ILogLevelController logLevel,
        ISessionSettings session)
    {
        _repo = repo;
        _configuration = configuration;
        _logLevel = logLevel;
        Session = session;
    }

    /// <summary>
    /// Whether the tenant settings store is available.
    /// </summary>
    public bool IsTenantStoreAvailable => _repo.IsStoreAvailable;
    public int DefaultTtlMinutes => _repo.DefaultTtlMinutes;

    public string? Get(string key) => _repo.GetSetting(key);

    /// <summary>
    /// Typed read with graceful fallback: a missing, blank or unconvertible value returns
    /// <paramref name="fallback"/>.
    /// </summary>
    //
    // Culture-stable end to end (case-insensitive enum parse, InvariantCulture conversion).
    //
    // try/catch-all funnels every unsupported or unexpected case (converter failures, repository
    // failures) into `fallback`, so callers never see an exception from this method.
    public T Get<T>(string key, T fallback)
    {
        // A null, empty or whitespace-only value returns the fallback before any conversion, so an
        // empty string never reaches a parser.
        var raw = _repo.GetSetting(key);
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;

        try
        {
            var targetType = typeof(T);
            // Unwraps Nullable<T>, so Get<int?>("k", null) with a stored "5" converts through int
            // and returns 5.
            var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (underlying == typeof(string))
                return (T)(object)raw;

            if (underlying.IsEnum)
            {
                // TryParse also accepts numeric strings and undefined numbers, so IsDefined is
                // what filters them out. For example, "7" on an enum with members 0 to 2 parses
                // but is rejected here and falls through to the numeric path.
                if (Enum.TryParse(underlying, raw, ignoreCase: true, out var parsed)
                    && parsed is not null && Enum.IsDefined(underlying, parsed))
                    return (T)parsed;

                // If the raw text is not a number, such as "Foo", ChangeType throws
                // FormatException, and the catch below turns that into the fallback.
                var asInt = Convert.ChangeType(raw, Enum.GetUnderlyingType(underlying), CultureInfo.InvariantCulture);

                if (asInt is not null)
                {
                    var valueAsEnum = Enum.ToObject(underlying, asInt);
                    // A number that names no member, such as 7 in the example above, still ends in
                    // the fallback.
                    if (Enum.IsDefined(underlying, valueAsEnum))
                        return (T)valueAsEnum;
                }

                return fallback;
            }

            // Covers types like bool, int, double, Guid and TimeSpan. The invariant-string
            // conversion means "1.5" parses the same way under every culture.
            var converter = TypeDescriptor.GetConverter(underlying);
            if (converter.CanConvertFrom(typeof(string)))
            {
                var converted = converter.ConvertFromInvariantString(raw);
                if (converted is T converted2)
                    return converted2;
                // A non-null result that is not a T is cast anyway. If the cast fails, the
                // InvalidCastException is caught below and the fallback is returned.
                if (converted is not null)
                    return (T)converted;
            }

            // This is the last attempt for types without a string converter. ChangeType needs
            // IConvertible and throws otherwise, which also ends in the fallback.
            var generic = Convert.ChangeType(raw, underlying, CultureInfo.InvariantCulture);
            return generic is T genericTyped ? genericTyped : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Unlike Get&lt;T&gt;, these two use the repository's own conversion, so their parsing and
    /// fallback rules are set there.
    /// </summary>
    public int GetInt(string key, int fallback = 0) => _repo.GetSettingInt(key, fallback);

    public bool GetBool(string key, bool fallback = false) => _repo.GetSettingBool(key, fallback);

    public IReadOnlyDictionary<string, string> GetAll() => _repo.GetAllSettings();

    public IReadOnlyDictionary<string, string> GetByCategory(SettingCategory category) =>
        _repo.GetSettingsByCategory(category);

    /// <summary>
    /// Writes a single setting.
    /// </summary>
    public void Set(string key, string value)
        => _repo.SetSetting(key, value);

    /// <summary>
    /// Validates <paramref name="settings"/> against AllowedGeneralKeys. Returns a failed result
    /// if any key falls outside the allowlist, without persisting any of them.
    /// </summary>
    public SettingsWriteResult SetGeneral(IDictionary<string, string> settings)
    {
        // The match ignores case, so "Theme" is accepted and written with the caller's casing.
        // Every unknown key is collected, so one message lists them all, as in "Unknown setting
        // key(s): foo, bar". An empty dictionary passes and produces an empty write.
        var unknown = settings.Keys.Where(k => !AllowedGeneralKeys.Contains(k)).ToList();
        if (unknown.Count > 0)
            return SettingsWriteResult.Fail("Unknown setting key(s): " + string.Join(", ", unknown));

        // Single batched write of the whole dictionary.
        _repo.SetSettings(new Dictionary<string, string>(settings));
        return SettingsWriteResult.Success;
    }

    // ---- Advanced (schema-driven; server is the validator/writer) ----

    /// <summary>Value-type hints for the tuning/connection/updates/logging keys. A key that is not
    /// listed here cannot be written through <see cref="SetAdvanced"/>.</summary>
    private sealed record SettingDef(string Type, int? Min = null, int? Max = null);

    /// <summary>
    /// This table drives both paths. GetAdvancedView shows one entry for each key here, and
    /// SetAdvanced and Validate accept only these keys. Min and Max are inclusive, so GraphPageSize
    /// accepts 1 through 999.
    /// </summary>
    private static readonly Dictionary<string, SettingDef> AdvancedDefs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Performance:GraphPageSize"] = new("int", Min: 1, Max: 999),
        ["Performance:WorkerCount"] = new("int", Min: 1, Max: 32),
        ["Performance:MaxTransientRetries"] = new("int", Min: 0, Max: 20),
        ["Performance:RetryBaseDelaySeconds"] = new("int", Min: 1, Max: 60),
        ["Performance:BulkTimeoutSeconds"] = new("int", Min: 10, Max: 600),
        ["Performance:BrowseTimeoutSeconds"] = new("int", Min: 5, Max: 300),
        ["Performance:CopyConcurrency"] = new("int", Min: 1, Max: 16),
        ["Performance:ExportBatchSize"] = new("int", Min: 10, Max: 5000),
        ["Performance:GraphBatchMaxSize"] = new("int", Min: 1, Max: 20),
        ["Cache:TtlMinutes"] = new("int", Min: 0, Max: 10080),
        ["Updates:EnableAutomaticChecks"] = new("bool"),
        ["Updates:CheckIntervalHours"] = new("int", Min: 1, Max: 168),
        ["Logging:MinimumLevel"] = new("loglevel"),
    };

    /// <summary>
    /// Compared without regard to case, so "debug" passes validation and is stored exactly as it
    /// was typed.
    /// </summary>
    private static readonly HashSet<string> ValidLogLevels =
        new(new[] { "Verbose", "Debug", "Information", "Warning", "Error", "Fatal" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>Current values of the tuning/connection/updates/logging keys with their type/range, for Settings > Advanced.</summary>
    public IReadOnlyDictionary<string, AdvancedSettingDto> GetAdvancedView()
    {
        // Each value is picked in this order: a stored Advanced override first; then, for the log
        // level only, the controller's live level; then configuration; else "". For example,
        // WorkerCount with no override and no configuration entry shows "".
        var overrides = _repo.GetSettingsByCategory(SettingCategory.Advanced);
        var view = new Dictionary<string, AdvancedSettingDto>();
        foreach (var (key, def) in AdvancedDefs)
        {
            string value;
            if (overrides.TryGetValue(key, out var v)) value = v;
            else if (key == "Logging:MinimumLevel") value = _logLevel.CurrentLevel;
            else value = _configuration[key] ?? "";
            var options = def.Type == "loglevel" ? ValidLogLevels.ToArray() : null;
            view[key] = new AdvancedSettingDto(value, def.Type, def.Min, def.Max, options);
        }
        return view;
    }

    /// <summary>Validates the tuning/connection/updates/logging keys; all-or-nothing. The server is the single writer.</summary>
    public SettingsWriteResult SetAdvanced(IDictionary<string, string> settings)
    {
        // Unlike SetGeneral, an empty request fails here, so at least one key is required.
        if (settings is null || settings.Count == 0)
            return SettingsWriteResult.Fail("No settings provided.");

        var errors = new List<string>();
        var valid = new Dictionary<string, string>();
        // The loop keeps going after a failure so that every bad key is reported, joined with ";
        // ". Any single error means nothing is written.
        foreach (var (key, value) in settings)
        {
            if (!AdvancedDefs.TryGetValue(key, out var def)) { errors.Add("Unknown setting: " + key); continue; }
            var err = Validate(key, value, def);
            if (err is not null) { errors.Add(err); continue; }
            valid[key] = value;
        }
        if (errors.Count > 0)
            return SettingsWriteResult.Fail(string.Join("; ", errors));

        // The write happens only once every key has passed. The log level is applied to the
        // controller after it has been saved.
        _repo.SetSettings(valid, SettingCategory.Advanced);
        if (settings.TryGetValue("Logging:MinimumLevel", out var level))
            _logLevel.SetLevel(level);
        return SettingsWriteResult.Success;
    }

    /// <summary>Removes every advanced override, resets the log level and clears the tenant DB path settings.</summary>
    public void ResetAdvanced()
    {
        // Deleting the overrides makes GetAdvancedView fall back to configuration again.
        // "Information" is one of ValidLogLevels.
        _repo.DeleteSettingsByCategory(SettingCategory.Advanced);
        _logLevel.SetLevel("Information");
        // Clearing the path keys reverts to the default tenant DB location.
        _repo.SetInstallationSetting("tenantDbBasePath", "");
        // The path keys are set to "" rather than deleted; IsTenantDbPathCustom treats "" as not
        // custom.
        _repo.SetInstallationSetting("pendingTenantDbBasePath", "");
    }

    /// <summary>
    /// After warming, a key missing from the cache returns null with no repository lookup.
    /// </summary>
    public string? GetInstallation(string key) => _installationWarm
        ? (_installation.TryGetValue(key, out var value) ? value : null)
        : _repo.GetInstallationSetting(key);

    /// <summary>Read like the repository reads it: only "true" in any case is true; a missing key gives the fallback.</summary>
    public bool GetInstallationBool(string key, bool fallback = false) => _installationWarm
        ? GetInstallation(key)?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? fallback
        : _repo.GetInstallationSettingBool(key, fallback);

    /// <summary>
    /// The repository is written first, so if it throws, the cache keeps its old value. The cache
    /// is also updated before warming. Because warming uses TryAdd, a value set here is not
    /// overwritten by the loaded copy.
    /// </summary>
    public void SetInstallation(string key, string value)
    {
        _repo.SetInstallationSetting(key, value);
        _installation[key] = value;
    }

    public Task WarmInstallationAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        // TryAdd keeps any entry that SetInstallation wrote while this loop was running.
        foreach (var (key, value) in _repo.GetAllInstallationSettings())
            _installation.TryAdd(key, value);
        _installationWarm = true;
    }, ct);

    /// <summary>
    /// Both guardrails default to true when their key is missing. They are read through
    /// GetInstallationBool, so they come from the cache once it is warm.
    /// </summary>
    public TenantDataGuardrailPreferences GetTenantDataGuardrails() => new(
        GetInstallationBool("tenantChangeCloseAllTabs", true),
        GetInstallationBool("tenantChangeWarnBeforeClosingTabs", true));

    public void DisableTenantChangeTabClosure(TenantDataGuardrailAcknowledgement acknowledgement)
    {
        // The acknowledgement is stored as JSON before closing is switched off. Both writes go
        // through SetInstallation, so the cache sees them.
        SetInstallation("tenantChangeTabClosureAcknowledgement", JsonSerializer.Serialize(acknowledgement));
        SetInstallation("tenantChangeCloseAllTabs", "false");
    }

    /// <inheritdoc cref="ISettingsService.ResolveTenantDbBasePath"/>
    public string ResolveTenantDbBasePath() => _repo.ResolveTenantDbBasePath();

    /// <inheritdoc cref="ISettingsService.IsTenantDbPathCustom"/>
    public bool IsTenantDbPathCustom()
        => !string.IsNullOrEmpty(_repo.GetInstallationSetting("tenantDbBasePath"));

    /// <inheritdoc cref="ISettingsService.GetPendingTenantDbMigration"/>
    public string? GetPendingTenantDbMigration() => _repo.GetInstallationSetting("pendingTenantDbBasePath");

    /// <inheritdoc cref="ISettingsService.SetPendingTenantDbMigration"/>
    public void SetPendingTenantDbMigration(string path) => _repo.SetInstallationSetting("pendingTenantDbBasePath", path);

    /// <inheritdoc cref="ISettingsService.ClearPendingTenantDbMigration"/>
    public void ClearPendingTenantDbMigration() => _repo.SetInstallationSetting("pendingTenantDbBasePath", "");

    /// <inheritdoc cref="ISettingsService.GetTenantDbMigrationError"/>
    public string? GetTenantDbMigrationError() => _repo.GetInstallationSetting("tenantDbMigrationError");

    /// <inheritdoc cref="ISettingsService.SetTenantDbMigrationError"/>
    public void SetTenantDbMigrationError(string message) => _repo.SetInstallationSetting("tenantDbMigrationError", message);

    /// <inheritdoc cref="ISettingsService.ClearTenantDbMigrationError"/>
    public void ClearTenantDbMigrationError() => _repo.SetInstallationSetting("tenantDbMigrationError", "");

    /// <summary>
    /// The per-session instance passed to the constructor, exposed as-is.
    /// </summary>
    public ISessionSettings Session { get; }

    /// <summary>
    /// Applies the same per-key check as SetAdvanced without writing anything. A key missing from
    /// AdvancedDefs gets "Unknown setting: &lt;key&gt;".
    /// </summary>
    public string? Validate(string key, string value)
    {
        if (!AdvancedDefs.TryGetValue(key, out var def))
            return "Unknown setting: " + key;
        return Validate(key, value, def);
    }

    private static string? Validate(string key, string value, SettingDef def)
    {
        // A type name with no case here yields null, which counts as valid. Every key in
        // AdvancedDefs uses int, bool or loglevel.
        return def.Type switch
        {
            "int" => ValidateInt(key, value, def.Min, def.Max),
            "bool" => ValidateBool(key, value),
            "loglevel" => ValidLogLevels.Contains(value)
                ? null
                : key + ": must be one of " + string.Join(", ", ValidLogLevels),
            _ => null,
        };
    }

    private static string? ValidateInt(string key, string value, int? min, int? max)
    {
        // For example, BulkTimeoutSeconds (10 to 600) accepts "10", turns "5" into
        // "Performance:BulkTimeoutSeconds: minimum is 10", and rejects "abc" as not an integer.
        if (!int.TryParse(value, out var n)) return key + ": must be an integer";
        if (min is not null && n < min) return $"{key}: minimum is {min}";
        if (max is not null && n > max) return $"{key}: maximum is {max}";
        return null;
    }

    /// <summary>
    /// Only "true" or "false", in any case, is accepted; "1" and "yes" are rejected.
    /// </summary>
    private static string? ValidateBool(string key, string value)
        => (value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("false", StringComparison.OrdinalIgnoreCase))
           ? null
           : key + ": must be 'true' or 'false'";
}
