/*
 * Declares the inputs of a results header. The grid passes its total count, query, scope label,
 * unfiltered rows, current facets and filtered count, and takes facet changes back through
 * FacetsChanged, which it stores and reapplies to its rows.
 */
using Microsoft.AspNetCore.Components;
using FenneRia.Common.Models.Search;
using FenneRia.State;
using System;
using System.Collections.Generic;

namespace FenneRia.Components.FileManager.Search;

public partial class SearchResultsHeader : ComponentBase
{
    [Inject] private SearchState SearchState { get; set; } = null!;
    [Parameter] public int TotalCount { get; set; }
    [Parameter] public string? Query { get; set; }
    [Parameter] public string? ScopeLabel { get; set; }
    /// <summary>
    /// Defaults to an empty list, so an unset parameter never leaves Items null.
    /// </summary>
    [Parameter] public IReadOnlyList<SearchResultItem> Items { get; set; } = Array.Empty<SearchResultItem>();
    [Parameter] public SearchFacets Facets { get; set; } = SearchFacets.None;
    [Parameter] public EventCallback<SearchFacets> FacetsChanged { get; set; }
    /// <summary>
    /// The grid computes this by applying Facets to Items, so it can be lower than Items.Count.
    /// </summary>
    [Parameter] public int FilteredCount { get; set; }
}
