namespace FenneRia.Common.Models.Modules;

/// <summary>
/// A request for the modules of the module catalog.
/// </summary>
public sealed record ModuleCatalogQuery;
