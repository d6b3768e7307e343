/*
 * Four download conflict choices, numbered zero (Overwrite) to three (Prompt).
 */
namespace FenneRia.Models;

public enum DownloadConflictResolution
{
    Overwrite,
    Skip,
    Rename,
    Prompt
}
