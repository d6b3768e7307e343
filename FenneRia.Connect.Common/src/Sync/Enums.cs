namespace FenneRia.Connect.Common.Sync;

/// <summary>Conflict resolution strategy.</summary>
public enum ConflictResolution
{
    /// <summary>Keep the local version, overwriting the remote.</summary>
    KeepLocal,
    /// <summary>Keep the remote version, overwriting the local.</summary>
    KeepRemote,
    /// <summary>Another name for <see cref="KeepLocal"/>.</summary>
    Local = KeepLocal,
}

/// <summary>Scope for content search.</summary>
public enum ContentSearchScope
{
    /// <summary>Search only files in locally synced folders.</summary>
    Local,
    /// <summary>Search all tenant files.</summary>
    Tenant,
}

/// <summary>Sync transfer direction choice for the UI.</summary>
public enum SyncDirectionChoice
{
    /// <summary>One-way download (cloud → local).</summary>
    Down,
    /// <summary>Two-way bidirectional sync.</summary>
    Both,
    /// <summary>Another name for <see cref="Down"/>.</summary>
    Download = Down,
    /// <summary>Another name for <see cref="Both"/>: the one direction that uploads local changes.</summary>
    Upload = Both,
}
