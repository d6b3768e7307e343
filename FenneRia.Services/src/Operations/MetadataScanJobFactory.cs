/*
 * Rebuilds a metadata scan job from a stored job record, reading its request JSON with the same
 * camel-case options the job serializes with and passing along the services held since
 * construction.
 */
using System.Text.Json;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// <summary>Factory that rehydrates a <see cref="MetadataScanJob"/> from its persisted request JSON.</summary>
public sealed class MetadataScanJobFactory : IJobFactory
{
    private readonly IGraphWriteService    _writeService;
    private readonly IDriveIndexRepository  _driveIndex;
    private readonly IJobService           _jobs;

    public MetadataScanJobFactory(
        IGraphWriteService writeService,
        IDriveIndexRepository driveIndex,
        IJobService jobs)
    {
        _writeService = writeService;
        _driveIndex   = driveIndex;
        _jobs         = jobs;
    }

    public JobType Type => JobType.MetadataScan;

    public IJob Rehydrate(JobRecord record)
    {
        // A null request JSON is read as "{}" and a JSON null result becomes a default request, so
        // neither case throws.
        var request = JsonSerializer.Deserialize<MetadataScanRequest>(
                          record.RequestJson ?? "{}", MetadataScanJob.CamelCase)
                      ?? new MetadataScanRequest();

        return new MetadataScanJob(request, _writeService, _driveIndex, _jobs);
    }
}
