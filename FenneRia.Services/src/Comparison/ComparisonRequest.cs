/*
 * Bundles the two roots and the profile for one comparison; mappings and exclusions default to
 * null, and the refresh, fallback and reuse switches default to false.
 */
using System.Collections.Generic;

namespace FenneRia.Services.Services.Comparison;

public sealed record ComparisonRequest(
    ComparisonRoot Left,
    ComparisonRoot Right,
    ComparisonProfile Profile,
    IReadOnlyList<ComparisonPathMapping>? PathMappings = null,
    IReadOnlyList<ComparisonExclusion>? Exclusions = null,
    bool ForceIndexRefresh = false,
    bool AllowLiveFallback = false,
    bool AllowUnchangedWindowReuse = false);
