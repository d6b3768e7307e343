namespace FenneRia.Models;

/// <summary>
/// A user-defined cleanup rule (CleanupRules table). ParamsJson is read according to Kind; the
/// timestamps are the stored round-trip strings.
/// </summary>
public class CleanupRule
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public CleanupRuleKind Kind { get; set; }
    public string ParamsJson { get; set; } = "{}";
    public CleanupRuleAction Action { get; set; }
    public bool Enabled { get; set; }
    public int SortOrder { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

/// <summary>
/// One step of a cleanup batch. Type names the operation (for example "rename_file", "move_item",
/// "fillMetadata"); Field and Value are read according to it.
/// </summary>
public class CleanupAction
{
    public string Type { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string Field { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>A metadata write applies only while the field is still empty.</summary>
    public bool RequireEmptyField { get; set; }
    /// <summary>A metadata restore applies only while the field still holds this value.</summary>
    public string? RequireCurrentValue { get; set; }
}

/// <summary>A batch of cleanup actions on one drive; SiteId is needed only for recycle-bin purges.</summary>
public class CleanupExecuteRequest
{
    public string DriveId { get; set; } = "";
    public string? SiteId { get; set; }
    public List<CleanupAction> Actions { get; set; } = new();
}

/// <summary>
/// Counts of a cleanup batch. Errors holds one "itemId: reason" line per failure; Items holds
/// per-item outcomes when the executor reports them.
/// </summary>
public sealed record CleanupResult(int Completed, int Failed, IReadOnlyList<string> Errors, long ReclaimedBytes)
{
    public IReadOnlyList<CleanupItemResult> Items { get; init; } = [];
}
