namespace FenneRia.Common.Models.Sync;

/// <summary>What a sync pass decided to do with an item.</summary>
public enum SyncAction
{
    /// <summary>Nothing to do.</summary>
    None = 0,

    /// <summary>Fetch the remote copy.</summary>
    Download = 1,

    /// <summary>Send the local copy.</summary>
    Upload = 2,

    /// <summary>Remove the local copy.</summary>
    DeleteLocal = 3,

    /// <summary>Both sides changed.</summary>
    Conflict = 4,

    /// <summary>Take over an existing matching copy.</summary>
    Adopt = 5
}
