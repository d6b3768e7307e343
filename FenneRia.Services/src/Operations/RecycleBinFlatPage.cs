using FenneRia.Common.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// One page of a site's recycle bin as a flat list. Continuation fetches the next page; SiteId is
/// the site's id when the site is known locally, which keys the cached snapshot.
/// </summary>
public sealed record RecycleBinFlatPage(List<RecycleBinItem> Items, string? Continuation, bool Done, string? SiteId);
