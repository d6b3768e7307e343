using System.Collections.Generic;

namespace FenneRia.Services.Services.Accessibility;

/// <summary>
/// One page of exposed search hits together with the highest document id seen on it.
/// </summary>
public sealed record SearchHitPage(
    IReadOnlyList<SearchExposureRow> Rows,
    long MaxDocId);
