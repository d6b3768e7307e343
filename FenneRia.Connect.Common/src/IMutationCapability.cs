/*
 * Declares the operations that change items: creating folders, renaming, moving, recycling,
 * copying and updating metadata. Each takes its own request type plus a shared CapabilityContext
 * and cancellation token.
 */
using FenneRia.Connect.Common.Mutations;
namespace FenneRia.Connect.Common;
public interface IMutationCapability
{
    Task<CapabilityResult<MutationResult>> CreateFolderAsync(CreateFolderRequest request, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<MutationResult>> RenameItemAsync(RenameItemRequest request, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<MutationResult>> MoveItemAsync(MoveItemRequest request, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<MutationResult>> RecycleItemAsync(RecycleItemRequest request, CapabilityContext context, CancellationToken cancellationToken);
    /// <summary>
    /// Copy is the only one that returns its own CopyItemResponse; the other five return the shared
    /// MutationResult.
    /// </summary>
    Task<CapabilityResult<CopyItemResponse>> CopyItemAsync(CopyItemRequest request, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<MutationResult>> UpdateItemMetadataAsync(UpdateItemMetadataRequest request, CapabilityContext context, CancellationToken cancellationToken);
}
