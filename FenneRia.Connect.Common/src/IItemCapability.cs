/*
 * Declares read operations on items, which fetch one item's detail and list a folder, both
 * returning results wrapped in CapabilityResult.
 */
using FenneRia.Connect.Common.Items;
namespace FenneRia.Connect.Common;
public interface IItemCapability
{
    Task<CapabilityResult<ItemDetail>> GetItemAsync(GetItemRequest request, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<ListFolderResponse>> ListFolderAsync(ListFolderRequest request, CapabilityContext context, CancellationToken cancellationToken);
}
