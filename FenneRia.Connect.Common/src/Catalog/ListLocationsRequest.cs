namespace FenneRia.Connect.Common.Catalog;

/// <summary>
/// Parameters for enumerating indexed drives on SharePoint sites and OneDrive locations already registered in the catalog index.
/// </summary>
public sealed record ListLocationsRequest(string? SiteId = null);
