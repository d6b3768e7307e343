/*
 * Names a site, library and drive; every part may be null.
 */
namespace FenneRia.Connect.Common;

public sealed record LocationRef(
    string? SiteId,
    string? SiteName,
    string? LibraryId,
    string? LibraryName,
    string? DriveId);
