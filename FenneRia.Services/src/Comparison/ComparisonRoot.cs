/*
 * Records for one side of a comparison and for a left-to-right path prefix pair.
 */
namespace FenneRia.Services.Services.Comparison;

public sealed record ComparisonRoot(
    string DriveId,
    string DisplayName,
    string? Path = null,
    string? ItemId = null,
    string? SiteId = null,
    string? ListId = null);

public sealed record ComparisonPathMapping(string LeftPrefix, string RightPrefix);
