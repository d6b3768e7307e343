using System;

namespace FenneRia.Connect.Common.Catalog;

/// <summary>
/// Per-drive summary across SharePoint drives and personal OneDrive,
/// combining the location metadata with the most recent index run summary.
/// </summary>
public sealed record LocationSummary(
    LocationRef Location,
    IndexHealth Health,
    int? ItemCount,
    DateTimeOffset? LastIndexedAt,
    string? LastErrorCategory);
