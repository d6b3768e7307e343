/*
 * Rebuilds an AnalysisRecoveryJob from a stored JobRecord using only its drive id and the shared
 * AnalysisService, since that job persists no request JSON.
 */
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

public sealed class AnalysisRecoveryJobFactory : IJobFactory
{
    private readonly AnalysisService _analysis;
    public AnalysisRecoveryJobFactory(AnalysisService analysis) => _analysis = analysis;

    public JobType Type => JobType.AnalysisRecovery;

    public IJob Rehydrate(JobRecord record) => new AnalysisRecoveryJob(record.DriveId, _analysis);
}
