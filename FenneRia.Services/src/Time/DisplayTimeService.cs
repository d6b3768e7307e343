using Microsoft.Extensions.Logging;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Services.Services.Time;

/// <summary>
/// Settings-backed <see cref="IDisplayTimeService"/>. The time zone and clock format are read
/// through the registered <see cref="ISettingsService"/> in the constructor and read again after
/// every change made through this service, so the getters never touch the database.
/// </summary>
public sealed class DisplayTimeService : IDisplayTimeService
{
    private readonly ISettingsService _settings;
    private readonly ILogger<DisplayTimeService> _log;

    public event Action? OnChange;

    private string? _preferenceId; // null = Local
    private IReadOnlyList<TimeZoneChoice>? _zones;

    // Resolved eagerly in the ctor so ActiveZone/PreferenceId are valid with no service call.
    private TimeZoneInfo _activeZone = TimeZoneInfo.Local;

    // 12-hour clock by default. Read once in the ctor so the first render has the format.
    private string _timeFormat = "12h";

    public DisplayTimeService(ISettingsService settings, ILogger<DisplayTimeService> log)
    {
        _settings = settings;
        _log = log;
        Resolve();
    }

    public TimeZoneInfo ActiveZone => _activeZone;
    public string? PreferenceId => _preferenceId;
    public string TimeFormat => _timeFormat;
    public bool Use24HourClock => _timeFormat == "24h";

    // The clock time is formatted on its own pattern so the 12-hour form always carries AM/PM.
    public string TimePattern => Use24HourClock ? "HH:mm" : "h:mm tt";

    // With seconds; same 12/24 rule as TimePattern.
    public string TimeWithSecondsPattern => Use24HourClock ? "HH:mm:ss" : "h:mm:ss tt";

    // No chosen zone is shown as "Local — <display name>"; a chosen zone shows its display name.
    public string ActiveZoneLabel =>
        string.IsNullOrEmpty(_preferenceId) ? $"Local — {_activeZone.DisplayName}" : _activeZone.DisplayName;

    // The system zone list, built on first use and cached for the service lifetime.
    public IReadOnlyList<TimeZoneChoice> AvailableZones =>
        _zones ??= TimeZoneInfo.GetSystemTimeZones()
                               .Select(z => new TimeZoneChoice(z.Id, z.DisplayName))
                               .ToList();

    public DateTime ToDisplay(DateTime value)
    {
        // Local values are shifted to UTC first, so the conversion to the chosen zone always
        // starts from a UTC instant.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc   => value,
            DateTimeKind.Local => value.ToUniversalTime(),

            // Unspecified values are taken as UTC.
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };

        // ConvertTimeFromUtc requires UTC kind, which the switch above guarantees for every input.
        return TimeZoneInfo.ConvertTimeFromUtc(utc, _activeZone);
    }

    public DateTime ToDisplay(DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, _activeZone).DateTime; // instant + offset already carry the zone

    public void SetPreferenceId(string? id)
    {
        // Whitespace or null is stored as an empty string, which ResolveTimeZone reads as "use
        // system Local".
        var normalized = string.IsNullOrWhiteSpace(id) ? string.Empty : id.Trim(); // "" = Local sentinel
        // Resolve reads back from the store, so the write has to land first or the old value would
        // be picked up.
        _settings.Set("displayTimeZone", normalized); // persist before resolving
        Resolve();
        // Subscribers are raised only after the new zone and format are in the fields they read.
        OnChange?.Invoke();
    }

    // Unknown format values normalize to 12-hour.
    public void SetTimeFormat(string format)
    {
        var normalized = NormalizeTimeFormat(format);
        // Only "24h" or "12h" reaches the store; for example " 24H " is saved as "24h".
        _settings.Set("displayTimeFormat", normalized); // persist before resolving
        Resolve();
        OnChange?.Invoke();
    }

    /// <summary>
    /// Re-reads both settings, for example after they were changed outside this service.
    /// </summary>
    public void Refresh()
    {
        Resolve();
        OnChange?.Invoke();
    }

    private void Resolve()
    {
        // The format is resolved on its own, so a failure reading the zone cannot leave a stale
        // clock format.
        ResolveTimeFormat();
        ResolveTimeZone();
    }

    private void ResolveTimeFormat()
    {
        string? stored;
        try
        {
            stored = _settings.Get("displayTimeFormat");
        }
        catch (Exception ex)
        {
            // A failed read falls back to the 12-hour clock.
            _log.LogDebug(ex, "Reading displayTimeFormat failed; using 12-hour clock");
            stored = null;
        }
        _timeFormat = NormalizeTimeFormat(stored);
    }

    // Anything but the 24h token collapses to the 12-hour default.
    private static string NormalizeTimeFormat(string? format) =>
        string.Equals(format?.Trim(), "24h", StringComparison.OrdinalIgnoreCase)
            ? "24h"
            : "12h";

    // Stored id → resolve; unresolvable/invalid → fallback to Local (never a throwing render path),
    // with a warning so a stale id can be diagnosed.
    private void ResolveTimeZone()
    {
        string? raw;
        try
        {
            raw = _settings.Get("displayTimeZone");
        }
        catch (Exception ex)
        {
            // A failed read falls back to the system Local zone.
            _log.LogDebug(ex, "Reading displayTimeZone failed; using system Local");
            raw = null;
        }

        // A blank stored value means Local, so the preference id is reset to null rather than kept
        // as "".
        if (string.IsNullOrWhiteSpace(raw))
        {
            _preferenceId = null;
            _activeZone   = TimeZoneInfo.Local;
            return;
        }
        try
        {
            _activeZone   = TimeZoneInfo.FindSystemTimeZoneById(raw);
            // The id is assigned only after the lookup succeeds, so it never names a zone that
            // failed to load.
            _preferenceId = raw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Stored displayTimeZone '{Zone}' not resolvable; falling back to system Local",
                raw);
            _activeZone   = TimeZoneInfo.Local;
            _preferenceId = null;
        }
    }
}
