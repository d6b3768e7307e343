/*
 * Groups the files of one drop with its SessionId string.
 */
namespace FenneRia.Components.Common;

public sealed class GridFileDrop
{
    public required string SessionId { get; init; }
    public required IReadOnlyList<GridDroppedFile> Files { get; init; }
}
