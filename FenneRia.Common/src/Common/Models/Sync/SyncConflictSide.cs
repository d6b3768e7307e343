namespace FenneRia.Common.Models.Sync;

/// <summary>Which side wins a sync conflict.</summary>
public enum SyncConflictSide
{
    /// <summary>Keep the local copy.</summary>
    KeepLocal = 0,

    /// <summary>Keep the remote copy.</summary>
    KeepRemote = 1,

    /// <summary>Keep the local copy (short name).</summary>
    Local = KeepLocal,

    /// <summary>Keep the remote copy (short name).</summary>
    Remote = KeepRemote
}
