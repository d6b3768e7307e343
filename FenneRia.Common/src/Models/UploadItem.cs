/*
 * Record of one upload: local path, destination parent id, file name and optional relative folder
 * path.
 */
namespace FenneRia.Models
{
    public sealed record UploadItem
    {
        public string LocalPath { get; init; } = "";
        public string DestParentId { get; init; } = "";
        public string FileName { get; init; } = "";
        public string? RelativeFolderPath { get; init; }
    }
}
