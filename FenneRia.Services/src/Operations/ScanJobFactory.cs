/*
 * Rebuilds a scan job from a stored job record: the request JSON is read with the camel-case
 * options that ScanJob defines, and the job receives the injected scan execution service.
 */
using System.Text.Json;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

public sealed class ScanJobFactory : IJobFactory
{
    private readonly IScanExecutionService _scanExec;

    public ScanJobFactory(IScanExecutionService scanExec)
    {
        _scanExec = scanExec;
    }

    public JobType Type => JobType.Scan;

    public IJob Rehydrate(JobRecord record)
    {
        // Null or empty JSON becomes a null request, which runs as a root-folder index scan.
        var request = string.IsNullOrEmpty(record.RequestJson)
            ? null
            : JsonSerializer.Deserialize<ScanRequest>(record.RequestJson, ScanJob.CamelCase);
        // An empty stored scope path is passed on as null, and any nonzero Silent value counts as
        // silent.
        return new ScanJob(record.DriveId,
            request,
            string.IsNullOrEmpty(record.ScopePath) ? null : record.ScopePath,
            record.Silent != 0,
            _scanExec);
    }
}
