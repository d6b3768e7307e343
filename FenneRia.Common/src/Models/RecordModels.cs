namespace FenneRia.Models;

/// <summary>One audited request (AuditLog table).</summary>
public class AuditLogEntry
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string UserId { get; set; } = "";
    public string ControllerName { get; set; } = "";
    public string ActionName { get; set; } = "";
    public string HttpMethod { get; set; } = "";
    public string RoutePattern { get; set; } = "";
    public string ResourceId { get; set; } = "";
    public int StatusCode { get; set; }
    public string Outcome { get; set; } = "";
    public string DetailsJson { get; set; } = "";
}

/// <summary>A failed or skipped item recorded against a job (JobDetailItem table).</summary>
public class JobDetailItemRecord
{
    public long Id { get; set; }
    public JobDetailItemStatus Status { get; set; }
    public string ItemKey { get; set; } = "";
    public string? ItemName { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime OccurredAt { get; set; }
}

/// <summary>
/// The current value of one advanced setting with what the editor needs: its type, the bounds of
/// an int setting, and the allowed values of a choice setting (null otherwise).
/// </summary>
public sealed record AdvancedSettingDto(string Value, string Type, int? Min, int? Max, string[]? Options);
