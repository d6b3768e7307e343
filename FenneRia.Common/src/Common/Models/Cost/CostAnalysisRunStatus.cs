namespace FenneRia.Common.Models.Cost;

/// <summary>
/// Lifecycle state of a cost-analysis run.
/// </summary>
public enum CostAnalysisRunStatus
{
    /// <summary>Created, not yet started.</summary>
    Pending = 0,

    /// <summary>The run is in progress.</summary>
    Running = 1,

    /// <summary>The run finished successfully.</summary>
    Completed = 2,

    /// <summary>An error aborted the run.</summary>
    Failed = 3
}
