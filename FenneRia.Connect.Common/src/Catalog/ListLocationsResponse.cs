using System.Collections.Generic;

namespace FenneRia.Connect.Common.Catalog;

/// <summary>
/// All locations currently summarized in the Connect catalog index (bounded by server cap).
/// Drives under SharePoint sites and personal OneDrive locations both appear here.
/// </summary>
public sealed record ListLocationsResponse(IReadOnlyList<LocationSummary> Locations);
