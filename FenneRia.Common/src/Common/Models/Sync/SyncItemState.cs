namespace FenneRia.Common.Models.Sync;

/// <summary>Sync state of a single item.</summary>
public enum SyncItemState
{
    /// <summary>Both sides match.</summary>
    Synced = 0,

    /// <summary>Waiting to be synced.</summary>
    Pending = 1,

    /// <summary>Currently being synced.</summary>
    Syncing = 5,

    /// <summary>Both sides changed.</summary>
    Conflict = 2,

    /// <summary>The last attempt failed.</summary>
    Failed = 3,

    /// <summary>The remote item is gone.</summary>
    RemovedRemotely = 4,

    /// <summary>Both sides match (older name).</summary>
    InSync = Synced,

    /// <summary>Currently being synced (older name).</summary>
    InFlight = Syncing,

    /// <summary>Both sides changed (older name).</summary>
    Conflicted = Conflict
}
