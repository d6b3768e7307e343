/*
 * Contract for acquiring a drive's permissions asynchronously from a context.
 */
namespace FenneRia.Services.Services.Accessibility;

public interface IPermissionAcquisitionService
{
    Task AcquireForDriveAsync(PermissionAcquisitionContext ctx, CancellationToken ct);
}
