namespace FenneRia.Common.Models.Sync;

/// <summary>Direction a sync runs in.</summary>
public enum SyncDirection
{
    /// <summary>Remote to local only.</summary>
    Down = 0,

    /// <summary>Both ways.</summary>
    Bidirectional = 1
}
