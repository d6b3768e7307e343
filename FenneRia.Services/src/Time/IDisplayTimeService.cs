namespace FenneRia.Services.Services.Time;

/// <summary>
/// Time-display indirection: stores UTC, renders in the operator-chosen zone.
/// </summary>
public interface IDisplayTimeService
{
    /// <summary>
    /// The zone that ToDisplay converts into; stored values stay in UTC.
    /// </summary>
    TimeZoneInfo ActiveZone { get; }
    string ActiveZoneLabel { get; }

    /// <summary>Persisted zone preference id.</summary>
    string PreferenceId { get; }

    /// <summary>
    /// Holds one of the DisplayTimeFormats values; Use24HourClock is derived from it.
    /// </summary>
    string TimeFormat { get; }
    bool Use24HourClock { get; }

    /// <summary>Pattern for time-only display fields.</summary>
    string TimePattern { get; }

    /// <summary>Pattern for time display with seconds.</summary>
    string TimeWithSecondsPattern { get; }

    /// <summary>Zones offered for display.</summary>
    IReadOnlyList<TimeZoneChoice> AvailableZones { get; }

    /// <summary>
    /// Converts a stored UTC value into ActiveZone for display.
    /// </summary>
    DateTime ToDisplay(DateTime value);
    DateTime ToDisplay(DateTimeOffset value);

    /// <summary>
    /// Setting a new preference raises OnChange so open views can re-render.
    /// </summary>
    void SetPreferenceId(string id);
    void SetTimeFormat(string format);

    /// <summary>Re-reads the preference from persistence.</summary>
    void Refresh();

    /// <summary>Raised after a preference change so open views can re-render.</summary>
    event Action OnChange;
}

/// <summary>Shared preference values — <c>"12h"</c> / <c>"24h"</c>.</summary>
public static class DisplayTimeFormats
{
    /// <summary>
    /// These values are also what SetTimeFormat expects to receive.
    /// </summary>
    public const string TwelveHour = "12h";
    public const string TwentyFourHour = "24h";
}
