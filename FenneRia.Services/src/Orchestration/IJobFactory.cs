using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Orchestration;

/// <summary>
/// Rehydrates a persisted job with a live callable; one implementation per
/// JobType, selected by <see cref="Type"/>.
/// </summary>
public interface IJobFactory
{
    /// <summary>The job type this factory rehydrates; the host's runner
    /// keys its factory lookup on this value.</summary>
    FenneRia.Models.JobType Type { get; }
    /// <summary>
    /// Returns a live callable for the record; the runner reaches this only through the factory
    /// whose Type matches the record.
    /// </summary>
    IJob Rehydrate(JobRecord record);
}
