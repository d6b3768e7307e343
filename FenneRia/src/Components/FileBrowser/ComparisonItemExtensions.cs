using FenneRia.Services.Services.Comparison;

namespace FenneRia.Components.FileBrowser;

/// <summary>
/// Shared presentation helpers for comparison rows.
/// </summary>
internal static class ComparisonItemExtensions
{
    /// <summary>
    /// The singular applies only to exactly one; zero reads "0 items" and larger counts get group
    /// separators, for example "1,234 items".
    /// </summary>
    public static string AggregateLabel(this ComparisonItem item) =>
        item.ChildCount == 1 ? "1 item" : $"{item.ChildCount:N0} items";
}
