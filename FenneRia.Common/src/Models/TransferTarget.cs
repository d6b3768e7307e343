/*
 * Record of one target by item id and name, flagged for folders.
 */
namespace FenneRia.Models
{
    public sealed record TransferTarget
    {
        public string ItemId { get; init; } = "";
        public string Name { get; init; } = "";
        public bool IsFolder { get; init; }
    }
}
