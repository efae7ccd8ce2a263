/*
 * Renders the page served at /not-found inside the main layout. It sets a localized tab title with
 * the app suffix and shows a card with a heading, an explanatory line and a back button with an
 * arrow icon. All visible text comes from the injected localizer.
 */
using Evtatec.Shared.Components;
using Evtatec.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Pages;

/// <summary>
/// The Layout attribute places this page inside MainLayout.
/// </summary>
[Route("/not-found")]
[Layout(typeof(Layout.MainLayout))]
public class NotFound : ComponentBase
{
    [Inject] IStringLocalizer<AppStrings> L { get; set; } = null!;

    /// <summary>
    /// The sequence numbers are fixed literals used by Blazor's diffing, so they must stay unique
    /// and constant when markup is added.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["NotFound_Title"].Value);
            title.AddMarkupContent(3, " · Evtatec");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        // The card reuses the empty-state classes, but here the title is an h1 rather than a p.
        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "card empty-state");
        builder.OpenElement(7, "h1");
        builder.AddAttribute(8, "class", "empty-state__title");
        builder.AddContent(9, L["NotFound_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n    ");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "empty-state__text");
        builder.AddContent(13, L["NotFound_Text"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n    ");
        builder.OpenElement(15, "a");
        builder.AddAttribute(16, "class", "btn btn-primary");
        builder.AddAttribute(17, "href");
        builder.OpenComponent<Icon>(18);
        builder.AddComponentParameter(19, "Name", "arrow-left");
        builder.AddComponentParameter(20, "Size", 18);
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\r\n        ");
        builder.AddContent(22, L["NotFound_Back"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }
}
