/*
 * Serves both the root route and /explore, and picks one of four workspace views from the search
 * state and the active tab's content mode. OnInitialized subscribes one handler to both the search
 * results-mode event and the workspace change event. That handler passes each notification to a
 * RenderCoalescer built with InvokeAsync and StateHasChanged, and the next render runs the branch
 * selection again. Dispose removes both subscriptions and then disposes the coalescer.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Components.Common;
using FenneRia.Components.FileBrowser;
using FenneRia.Components.FileManager.Search;
using FenneRia.State;

namespace FenneRia.Pages;

[Route("/")]
[Route("/explore")]
public class Explore : ComponentBase, IDisposable
{
    [Inject] private WorkspaceStore Workspace { get; set; } = default!;
    [Inject] private SearchState SearchState { get; set; } = default!;

    private readonly RenderCoalescer _render;

    public Explore()
    {
        // InvokeAsync lets the coalescer run StateHasChanged on the component's dispatcher, which
        // Blazor requires when the call comes from outside it.
        _render = new RenderCoalescer(
            InvokeAsync,
            StateHasChanged);
    }

    protected override void OnInitialized()
    {
        SearchState.OnResultsModeChanged += HandleModeChanged;
        // Both events share one handler because either one can change which branch BuildRenderTree
        // takes.
        Workspace.OnChange += HandleModeChanged;
    }

    private void HandleModeChanged()
    {
        _render.Notify();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex flex-1 overflow-hidden min-h-0");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "flex-1 flex flex-col overflow-hidden min-h-0");
        // Active search results take precedence over any tab mode. A null ActiveTab makes both
        // mode comparisons false, so the view falls through to FileGrid.
        if (SearchState.IsResultsActive)
        {
            __builder.OpenComponent<SearchResultsGrid>(4);
            __builder.CloseComponent();
        }
        else if (Workspace.ActiveTab?.ContentMode == WorkspaceTabContentMode.SplitBrowse)
        {
            __builder.OpenComponent<SplitBrowseWorkspace>(5);
            __builder.CloseComponent();
        }
        else if (Workspace.ActiveTab?.ContentMode == WorkspaceTabContentMode.Compare)
        {
            __builder.OpenComponent<CompareWorkspace>(6);
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<FileGrid>(7);
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    public void Dispose()
    {
        // Unsubscribing before disposing the coalescer stops these handlers from calling Notify on
        // it after disposal.
        SearchState.OnResultsModeChanged -= HandleModeChanged;
        Workspace.OnChange -= HandleModeChanged;
        _render.Dispose();
    }
}
