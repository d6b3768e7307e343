namespace FenneRia.Common.Models.Sync;

/// <summary>Direction a sync runs in.</summary>
public enum SyncDirection
{
    /// <summary>Remote to local only.</summary>
    Down = 0,

    /// <summary>Both ways.</summary>
    Bidirectional = 1,

    /// <summary>Remote to local only, under the name the settings page and the store use.</summary>
    Download = Down,

    /// <summary>Remote to local only, under the name Connect uses.</summary>
    DownloadOnly = Down,

    /// <summary>Connect's name for a pair that also uploads; it is a bidirectional pair and licensed as one.</summary>
    UploadOnly = Bidirectional
}
