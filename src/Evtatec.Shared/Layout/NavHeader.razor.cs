/*
 * Renders the top header and the mobile tab bar, and owns the About dialog's open state. The
 * header holds a brand link, a desktop nav passed as ChildContent to SignedIn, and an About button
 * outside that wrapper. A second SignedIn wrapper holds the tab bar with the same destinations.
 * The only-desktop and only-mobile classes leave the choice between the two navs to the
 * stylesheet. The About button sets aboutOpen, which flows into AboutDialog as IsOpen, and the
 * dialog's OnClose clears it again.
 */
using Evtatec.Shared.Components;
using Evtatec.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Layout;

public class NavHeader : ComponentBase
{
    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;
    /// <summary>
    /// The only source of the dialog's IsOpen. AboutDialog never changes it, so every way of
    /// closing goes through the OnClose callback below.
    /// </summary>
    private bool aboutOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "app-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-header__inner");
        builder.OpenElement(4, "a");
        builder.AddAttribute(5, "class", "brand");
        builder.AddAttribute(6, "href");
        // "sm" here, against the "md" mark inside the About dialog.
        builder.OpenComponent<BrandMark>(7);
        builder.AddComponentParameter(8, "Size", "sm");
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n            ");
        builder.AddMarkupContent(10, "<span class=\"brand__name\">Evtatec</span>");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n\r\n        ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "app-header__end");
        builder.OpenComponent<SignedIn>(14);
        // The links are handed to SignedIn as ChildContent. Whether and how often they render
        // depends on that component, not on this one.
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(16, "nav");
            content.AddAttribute(17, "class", "nav only-desktop");
            content.AddAttribute(18, "aria-label", L["Nav_Main"].Value);
            content.OpenComponent<NavLink>(19);
            content.AddComponentParameter(20, "class", "nav__link");
            content.AddComponentParameter(21, "href", "");
            // Match.All makes the Events link active only on the root path. With the default
            // prefix match an empty href would be active on every page.
            content.AddComponentParameter(22, "Match", NavLinkMatch.All);
            content.AddAttribute(23, "ChildContent", (RenderFragment)(link => link.AddContent(24, L["Nav_Events"].Value)));
            content.CloseComponent();
            content.AddMarkupContent(25, "\r\n                    ");
            content.OpenComponent<NavLink>(26);
            content.AddComponentParameter(27, "class", "nav__link");
            content.AddComponentParameter(28, "href", "settings");
            // The default prefix match keeps Settings active on "settings" and on any deeper path
            // under it.
            content.AddAttribute(29, "ChildContent", (RenderFragment)(link => link.AddContent(30, L["Nav_Settings"].Value)));
            content.CloseComponent();
            content.AddMarkupContent(31, "\r\n                    ");
            // A plain anchor, unlike the mobile button for the same target, so it gets no active
            // styling on the new-event page.
            content.OpenElement(32, "a");
            content.AddAttribute(33, "class", "btn btn-primary btn-small");
            content.AddAttribute(34, "href", "event/new");
            content.OpenComponent<Icon>(35);
            content.AddComponentParameter(36, "Name", "plus");
            content.AddComponentParameter(37, "Size", 18);
            content.CloseComponent();
            content.AddMarkupContent(38, "\r\n                        ");
            content.AddContent(39, L["Nav_NewEvent"].Value);
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(40, "\r\n            ");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "type", "button");
        builder.AddAttribute(43, "class", "icon-btn");
        // The event callback re-renders this header, which passes IsOpen true down to AboutDialog
        // and triggers its open transition.
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { aboutOpen = true; }));
        builder.AddAttribute(45, "aria-label", L["Nav_About"].Value);
        builder.AddAttribute(46, "title", L["Nav_About"].Value);
        builder.OpenComponent<Icon>(47);
        builder.AddComponentParameter(48, "Name", "info");
        builder.AddComponentParameter(49, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n\r\n");
        // The dialog is rendered on every pass and decides for itself to output nothing while
        // IsOpen is false.
        builder.OpenComponent<AboutDialog>(51);
        builder.AddComponentParameter(52, "IsOpen", aboutOpen);
        // Clearing the flag here re-renders the header with IsOpen false, and the dialog then
        // lifts its update prompt suppression.
        builder.AddComponentParameter(53, "OnClose", EventCallback.Factory.Create(this, () => { aboutOpen = false; }));
        builder.CloseComponent();
        builder.AddMarkupContent(54, "\r\n\r\n");
        builder.OpenComponent<SignedIn>(55);
        builder.AddAttribute(56, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(57, "nav");
            content.AddAttribute(58, "class", "tabbar only-mobile");
            content.AddAttribute(59, "aria-label", L["Nav_Main"].Value);
            content.OpenComponent<NavLink>(60);
            content.AddComponentParameter(61, "class", "tabbar__item");
            content.AddComponentParameter(62, "href", "");
            // Same exact-match rule as the desktop Events link, so the house tab is highlighted
            // only on the root page.
            content.AddComponentParameter(63, "Match", NavLinkMatch.All);
            content.AddAttribute(64, "ChildContent", (RenderFragment)(link =>
            {
                link.OpenComponent<Icon>(65);
                link.AddComponentParameter(66, "Name", "house");
                link.AddComponentParameter(67, "Size", 24);
                link.CloseComponent();
                link.AddMarkupContent(68, "\r\n            ");
                link.OpenElement(69, "span");
                link.AddContent(70, L["Nav_Events"].Value);
                link.CloseElement();
            }));
            content.CloseComponent();
            content.AddMarkupContent(71, "\r\n        ");
            content.OpenComponent<NavLink>(72);
            // The centre button is a NavLink, so unlike the desktop anchor it is marked active
            // while on "event/new". The localized name becomes its aria-label and title, because
            // the button shows only an icon.
            content.AddComponentParameter(73, "class", "tabbar__fab");
            content.AddComponentParameter(74, "href", "event/new");
            content.AddComponentParameter(75, "aria-label", L["Nav_NewEvent"]);
            content.AddComponentParameter(76, "title", L["Nav_NewEvent"]);
            content.AddAttribute(77, "ChildContent", (RenderFragment)(link =>
            {
                link.OpenComponent<Icon>(78);
                link.AddComponentParameter(79, "Name", "plus");
                link.AddComponentParameter(80, "Size", 26);
                // StrokeWidth is passed as a string, unlike the numeric Size.
                link.AddComponentParameter(81, "StrokeWidth", "2");
                link.CloseComponent();
            }));
            content.CloseComponent();
            content.AddMarkupContent(82, "\r\n        ");
            content.OpenComponent<NavLink>(83);
            content.AddComponentParameter(84, "class", "tabbar__item");
            // Prefix match again, matching the desktop Settings link's behaviour.
            content.AddComponentParameter(85, "href", "settings");
            content.AddAttribute(86, "ChildContent", (RenderFragment)(link =>
            {
                link.OpenComponent<Icon>(87);
                link.AddComponentParameter(88, "Name", "settings");
                link.AddComponentParameter(89, "Size", 24);
                link.CloseComponent();
                link.AddMarkupContent(90, "\r\n            ");
                link.OpenElement(91, "span");
                link.AddContent(92, L["Nav_Settings"].Value);
                link.CloseElement();
            }));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
