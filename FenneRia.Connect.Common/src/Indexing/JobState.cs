namespace FenneRia.Connect.Common.Indexing;

/// <summary>
/// Job lifecycle states. Completed, Failed and Cancelled end a job, while Paused can still resume.
/// </summary>
public enum JobState
{
    Queued,
    Running,
    Completed,
    Failed,
    Paused,
    Cancelled,

    /// <summary>Another name for <see cref="Running"/>.</summary>
    InProgress = Running
}
