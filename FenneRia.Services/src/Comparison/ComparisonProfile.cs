namespace FenneRia.Services.Services.Comparison;
/// <summary>
/// Product-level comparison profile people choose by intent.
/// </summary>
public sealed record ComparisonProfile(
    ComparisonProfileKind Kind,
    string Name,
    bool CaseSensitiveNames = false,
    TimeSpan? TimestampTolerance = null,
    bool DetectRenamesAndMoves = true,
    int MaxItems = 100_000,
    int MaxDepth = 128,
    IReadOnlyList<string>? MetadataFields = null)
{
    /// <summary>
    /// Path and shape comparison without treating content or metadata differences as changes.
    /// </summary>
    public static ComparisonProfile StructureOnly { get; } = new(
        ComparisonProfileKind.StructureOnly,
        "Structure only",
        DetectRenamesAndMoves: false);

    /// <summary>
    /// Fast default using path, type, size, modified time, and hashes when available.
    /// </summary>
    public static ComparisonProfile Quick { get; } = new(
        ComparisonProfileKind.Quick,
        "Quick comparison");

    /// <summary>
    /// Content-focused comparison.
    /// </summary>
    public static ComparisonProfile Content { get; } = new(
        ComparisonProfileKind.Content,
        "Content comparison");

    /// <summary>
    /// SharePoint metadata comparison.
    /// </summary>
    public static ComparisonProfile Metadata { get; } = new(
        ComparisonProfileKind.SharePointMetadata,
        "SharePoint metadata");

    /// <summary>
    /// Permission comparison.
    /// </summary>
    public static ComparisonProfile Permissions { get; } = new(
        ComparisonProfileKind.Permissions,
        "Permissions");

    /// <summary>
    /// Allowed time difference between source and destination timestamps, two seconds unless set.
    /// </summary>
    public TimeSpan EffectiveTimestampTolerance => TimestampTolerance ?? TimeSpan.FromSeconds(2);
}
