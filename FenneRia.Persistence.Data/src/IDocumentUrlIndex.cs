namespace FenneRia.Persistence.Data;

/// <summary>
/// Resolves drive-scoped item DocumentUrls to drive IDs
/// (index-backed exact-set probe).
/// </summary>
public interface IDocumentUrlIndex
{
    /// <summary>
    /// Map normalized DocumentUrl -> driveId for probe items found in the index.
    /// </summary>
    IReadOnlyDictionary<string, string> ResolveDriveIdsByDocumentUrl(
        IReadOnlyCollection<string> documentUrls);
}
