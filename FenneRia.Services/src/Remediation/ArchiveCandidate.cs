namespace FenneRia.Services.Services.Remediation;

/// <summary>
/// One file the Archive owner picked for the archive-by-move flow. Plain-data record so it can cross into
/// the Blazor UI without dragging Graph DTOs along.
/// </summary>
/// <param name="ItemId">OneDrive item id — survives rename / content change, used as the move's source handle.</param>
/// <param name="Name">File name (display only; the source of truth for the move is <see cref="ItemId"/>).</param>
/// <param name="ParentPath">OneDrive parent path the file currently lives under. <c>null</c> when the file is at the drive root.</param>
/// <param name="Size">Size in bytes, for the receipt + any plan UI that wants a "what's at stake" line.</param>
/// <param name="LastModified">Timestamp from the inventory — usually the <c>lastModifiedDateTime</c> the stale detector used to pick the file.</param>
public sealed record ArchiveCandidate(
    string ItemId,
    string Name,
    string? ParentPath,
    long Size,
    DateTime? LastModified);
