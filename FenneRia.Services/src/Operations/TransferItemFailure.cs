namespace FenneRia.Services.Services.Operations;

/// <summary>
/// One item a transfer gave up on: its id at the origin, the key it is tracked under (the local
/// destination of a download, the local source of an upload), its display name and why.
/// </summary>
/// <param name="IsSkippable">True when the item was passed over rather than failed, such as a
/// destination outside the download root or a local file that is gone.</param>
public sealed record TransferItemFailure(
    string ItemId,
    string ItemKey,
    string ItemName,
    string Error,
    bool IsSkippable = false)
{
    /// <summary>The name the job detail rows read <see cref="IsSkippable"/> under.</summary>
    public bool Skipped => IsSkippable;
}
