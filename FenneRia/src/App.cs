/*
 * Renders the app's root: a Router that scans this assembly for routable components. A matched
 * route renders through RouteView with MainLayout as the fallback layout, and an unmatched URL
 * shows an EmptyState message inside the same layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using FenneRia.Components.Common;

namespace FenneRia
{
    public class App : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so the renderer's diff can match frames between
            // renders.
            builder.OpenComponent<Router>(0);
            builder.AddComponentParameter(1, "AppAssembly", typeof(App).Assembly);
            builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => found =>
            {
                // Cascading the route data lets any descendant receive it through a cascading
                // parameter.
                found.OpenComponent<CascadingValue<RouteData>>(3);
                found.AddComponentParameter(4, "Value", routeData);
                found.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<RouteView>(6);
                    content.AddComponentParameter(7, "RouteData", routeData);
                    // The page's own layout, if it declares one, takes precedence over this
                    // default.
                    content.AddComponentParameter(8, "DefaultLayout", typeof(MainLayout));
                    content.CloseComponent();
                }));
                found.CloseComponent();
            }));
            builder.AddAttribute(9, "NotFound", (RenderFragment)(notFound =>
            {
                // No RouteView runs for unmatched URLs, so LayoutView applies MainLayout
                // explicitly.
                notFound.OpenComponent<LayoutView>(10);
                notFound.AddComponentParameter(11, "Layout", typeof(MainLayout));
                notFound.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<EmptyState>(13);
                    content.AddComponentParameter(14, "Title", "Not found");
                    content.AddComponentParameter(15, "Body", "That page doesn't exist.");
                    content.CloseComponent();
                }));
                notFound.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
