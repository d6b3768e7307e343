/*
 * Contract for one named permission source that first says whether it can serve a context, then
 * returns the grants it acquires for it.
 */
using FenneRia.Common.Models.Accessibility;

namespace FenneRia.Services.Services.Accessibility;

public interface IPermissionSource
{
    string Name { get; }
    bool CanServe(PermissionAcquisitionContext ctx);
    Task<IReadOnlyList<PermissionGrant>> AcquireAsync(
        PermissionAcquisitionContext ctx, CancellationToken ct);
}
