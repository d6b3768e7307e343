namespace FenneRia.Services.Services.Operations
{
    /// <summary>
    /// One successfully transferred item: the identity it resolved to at the origin and, where
    /// known, its identity once copied.
    /// </summary>
    public sealed record TransferItemSuccess(
        string ItemId,
        string ItemKey,
        string ItemName,
        string RemoteItemId = null,
        string RemoteParentId = null);
}
