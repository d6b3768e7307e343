using System.Text.Json.Serialization;

namespace FenneRia.Models;

/// <summary>
/// Stored by name through the string converter, so renaming a member invalidates persisted index
/// rows.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum IndexState
{
    Never,
    Queued,
    Scanning,
    Fresh,
    Aging,
    Stale,
    Failed,
    // Older names of the same states.
    Checking = Scanning,
    NotCached = Never,
    Fine = Fresh
}

/// <summary>
/// Same names as IndexState but in a different order, so converting between the two by numeric cast
/// gives wrong values; convert by name.
/// </summary>
public enum IndexStateLabel
{
    Never,
    Queued,
    Scanning,
    Aging,
    Stale,
    Fresh,
    Failed,
    // Older names of the same labels.
    Assessing = Scanning,
    NotScanned = Never,
    Indexed = 7
}

public enum IndexSyncState
{
    Unknown,
    Current,
    Behind,
    // Older names: every drift state is Behind, a complete index is Current.
    Drift = Behind,
    Drifting = Behind,
    ResyncRequired = Behind,
    Complete = Current
}
