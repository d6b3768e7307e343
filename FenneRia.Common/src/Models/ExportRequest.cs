/*
 * Holds one export's inputs as a record: drive, scope path, destination path and file name, plus
 * selected ids and folder paths.
 */
using System.Collections.Generic;

namespace FenneRia.Models;

public sealed record ExportRequest
{
    public string DriveId { get; init; } = "";
    public string ScopePath { get; init; } = "";
    public string DestPath { get; init; } = "";
    public string FileName { get; init; } = "";
    /// <summary>
    /// Each instance starts with its own empty list, and init only stops reassignment, so items can
    /// still be added.
    /// </summary>
    public List<string> SelectedIds { get; init; } = [];
    public List<string> SelectedFolderPaths { get; init; } = [];
}
