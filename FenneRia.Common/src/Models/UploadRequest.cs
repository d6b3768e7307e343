/*
 * Record for an upload request: a parent id, optional staging directory and source folder paths,
 * and an item list that starts empty.
 */
using System.Collections.Generic;

namespace FenneRia.Models
{
    public sealed record UploadRequest
    {
        public string ParentId { get; init; } = "";
        public string? StagingDir { get; init; }
        public string? SourceFolderPath { get; init; }
        public string? SourceFolderParentPath { get; init; }
        public List<UploadItem> Items { get; init; } = [];
    }
}
