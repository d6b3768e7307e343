/*
 * Record for a download request: a single-file flag with an optional single destination path or
 * directory, a conflict resolution choice, and target list.
 */
using System.Collections.Generic;

namespace FenneRia.Models
{
    public sealed record DownloadRequest
    {
        public bool SingleFile { get; init; }
        public string? SingleDestPath { get; init; }
        public string? DestDir { get; init; }
        public DownloadConflictResolution ConflictResolution { get; init; }
        public List<TransferTarget> Targets { get; init; } = [];
    }
}
