/*
 * Record naming one plan item by id, destination path and name.
 */
namespace FenneRia.Models
{
    public sealed record DownloadPlanItem
    {
        public string ItemId { get; init; } = "";
        public string DestPath { get; init; } = "";
        public string Name { get; init; } = "";
    }
}
