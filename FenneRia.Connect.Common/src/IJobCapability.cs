/*
 * Declares one operation that looks up a job and returns its JobStatusDetail.
 */
using FenneRia.Connect.Common.Indexing;
namespace FenneRia.Connect.Common;
public interface IJobCapability
{
    Task<CapabilityResult<JobStatusDetail>> GetJobAsync(GetJobRequest request, CapabilityContext context, CancellationToken cancellationToken);
}
