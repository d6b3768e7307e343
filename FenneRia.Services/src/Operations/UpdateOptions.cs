namespace FenneRia.Services.Services.Operations;

/// <summary>
/// The "Updates" settings section. The shipped settings name no release feed: no update server
/// exists, so the app cannot update itself and says so.
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>Whether found updates are applied on their own, until the user chooses in Settings.</summary>
    public bool EnableAutomaticChecks { get; set; } = true;

    /// <summary>Hours between automatic checks.</summary>
    public int CheckIntervalHours { get; set; } = 24;

    /// <summary>The Velopack release feed: a URL or a folder.</summary>
    public string FeedUrl { get; set; } = "";
}
