/*
 * Declares workspace operations that read workspace info, materialize by request and push by
 * request, each returning a CapabilityResult.
 */
using FenneRia.Connect.Common.Workspace;
namespace FenneRia.Connect.Common;

public interface IWorkspaceCapability
{
    /// <summary>
    /// Takes no request object, only the context and token.
    /// </summary>
    Task<CapabilityResult<WorkspaceInfo>> GetWorkspaceAsync(CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<MaterializeResponse>> MaterializeAsync(MaterializeRequest request, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<PushResponse>> PushAsync(PushRequest request, CapabilityContext context, CancellationToken cancellationToken);
}
