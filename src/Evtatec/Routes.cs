/*
 * Sets up the router over the assembly that holds Home, so the routable pages of that assembly are
 * matched. A matched address renders a RouteView of its route data with MainLayout as the default
 * layout, and an unmatched address renders NotFound.
 */
using Evtatec.Shared.Layout;
using Evtatec.Shared.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Evtatec;

/// <summary>The router root: the pages of Evtatec.Shared in the main layout.</summary>
public class Routes : ComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(Home).Assembly);
        builder.AddComponentParameter(2, "NotFoundPage", typeof(NotFound));
        builder.AddComponentParameter(3, "Found", (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(4);
            found.AddComponentParameter(5, "RouteData", routeData);
            found.AddComponentParameter(6, "DefaultLayout", typeof(MainLayout));
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
