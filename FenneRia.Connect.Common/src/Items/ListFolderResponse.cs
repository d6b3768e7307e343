/*
 * Returns one page of item details with its paging information.
 */
namespace FenneRia.Connect.Common.Items;

public sealed record ListFolderResponse(
    IReadOnlyList<ItemDetail> Items,
    PageInfo Page);
