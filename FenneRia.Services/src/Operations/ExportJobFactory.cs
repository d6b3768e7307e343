using System.Text.Json;
using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations
{
    // Rehydrates a persisted Export JobRecord into an ExportJob. ScanExec + DriveIndex + IJobService
    // come from DI; only the request is threaded from the record.

    /// <summary>Rehydrates persisted Export jobs on restart.</summary>
    public sealed class ExportJobFactory : IJobFactory
    {
        private readonly IScanExecutionService _scanExec;
        private readonly IDriveIndexRepository _driveIndex;
        private readonly IJobService _jobs;
        private readonly ILogger<ExportJob> _logger;

        public ExportJobFactory(
            IScanExecutionService scanExec,
            IDriveIndexRepository driveIndex,
            IJobService jobs,
            ILogger<ExportJob> logger)
        {
            _scanExec = scanExec;
            _driveIndex = driveIndex;
            _jobs = jobs;
            _logger = logger;
        }

        public JobType Type => JobType.Export;

        public IJob Rehydrate(JobRecord record)
        {
            // A null RequestJson is treated as "{}", which deserializes to a request with default
            // values.
            var request = JsonSerializer.Deserialize<ExportRequest>(
                              record.RequestJson ?? "{}",
                              ExportJob.CamelCase)
                          ?? new ExportRequest { DriveId = record.DriveId };
            // Only the request comes from the persisted record. The scan, index, job-service and
            // logger dependencies are the live ones from the container.
            return new ExportJob(request, _scanExec, _driveIndex, _jobs, _logger);
        }
    }
}
