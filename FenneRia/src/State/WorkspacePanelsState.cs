/*
 * Holds layout preferences for two side panels, Properties and Storage. Each panel has a mode, a
 * width, a last non-hidden mode and an activation time. Both panels start in AutoHide mode, at
 * widths 320 and 300.
 */
namespace FenneRia.State;

public sealed class WorkspacePanelPreference
{
    public WorkspacePanelMode DesiredMode { get; set; } = WorkspacePanelMode.AutoHide;
    public double PreferredWidth { get; set; }
    public WorkspacePanelMode LastNonHiddenMode { get; set; } = WorkspacePanelMode.AutoHide;
    /// <summary>
    /// An activation time of MinValue is the default for a panel that has not been given a time.
    /// </summary>
    public DateTimeOffset LastActivatedUtc { get; set; } = DateTimeOffset.MinValue;
}

public sealed class WorkspacePanelsState
{
    public WorkspacePanelPreference Properties { get; set; } = new()
    {
        DesiredMode = WorkspacePanelMode.AutoHide,
        PreferredWidth = 320
    };

    public WorkspacePanelPreference Storage { get; set; } = new()
    {
        DesiredMode = WorkspacePanelMode.AutoHide,
        PreferredWidth = 300
    };

    /// <summary>Temporary auto-hide open panel. Never persisted as the panel preference.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? TemporarilyExpandedPanel { get; set; }
}
