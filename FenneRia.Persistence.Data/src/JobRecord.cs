/*
 * Plain data record for one job: its kind, status and progress, timestamps, error details, and the
 * site, list and file it concerns. The class only stores these values and checks none of them.
 */
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Universal job record. Source-specific analysis data is stored in the ResultJson column.
/// </summary>
public class JobRecord
{
    public string JobId { get; set; } = "";
    public string DriveId { get; set; } = "";
    public JobType JobType { get; set; }
    public JobStatus Status { get; set; }
    public int Progress { get; set; }
    public string ProgressMessage { get; set; } = "";
    /// <summary>
    /// Timestamps are kept as text. StartedAt starts empty, while CompletedAt, like the JSON and
    /// error fields, has no initializer and stays null until it is set.
    /// </summary>
    public string StartedAt { get; set; } = "";
    public string CompletedAt { get; set; }
    public string ErrorMessage { get; set; }
    public JobFailureReason FailureReason { get; set; }
    public string CheckpointJson { get; set; }
    public string RequestJson { get; set; }
    public int Silent { get; set; }
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string ScopePath { get; set; } = "";
    public string SiteId { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string ListId { get; set; } = "";
    public string LibraryName { get; set; } = "";
    public string ResultJson { get; set; }
}
