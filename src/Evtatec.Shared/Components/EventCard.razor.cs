/*
 * Renders one event as a link card pointing to event/{Id}. The card holds a header (icon, name,
 * local moment and time zone id), a nested ElapsedCounters, and an optional line for the next
 * jubilee. The card keeps no state of its own: everything comes from the Event and Next
 * parameters, plus the injected localizer and preferences. The live updating happens inside
 * ElapsedCounters, which keeps its own tick subscription.
 */
using Evtatec.Core.Contracts;
using Evtatec.Core.Jubilees;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

/// <summary>
/// A tappable card for one event: its icon, name, when it is and in which time zone, the live
/// elapsed (or countdown) counter, and the next jubilee to look forward to.
/// </summary>
public class EventCard : ComponentBase
{
    [Parameter, EditorRequired]
    public required EventResponse Event { get; set; }

    /// <summary>
    /// This is optional. When it is null, the whole jubilee line at the bottom of the card is left
    /// out.
    /// </summary>
    [Parameter]
    public JubileeSuggestion? Next { get; set; }

    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Inject]
    private AppPreferences Preferences { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "card event-card");
        // The relative href resolves against the app's base address, so the card routes to that
        // event's page.
        builder.AddAttribute(2, "href", $"event/{Event.Id}");
        // The event name is passed as a format argument to the localized label, giving screen
        // readers a distinct name for each card.
        builder.AddAttribute(3, "aria-label", L["Event_Open", Event.Name].Value);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "event-card__header");

        builder.OpenComponent<EventIcon>(6);
        builder.AddComponentParameter(7, "IconKey", Event.IconKey);
        builder.CloseComponent();

        builder.AddContent(8, " ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "event-card__title");

        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "class", "event-card__name");
        builder.AddContent(13, Event.Name);
        builder.CloseElement();

        builder.AddContent(14, " ");

        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "event-meta");

        builder.OpenElement(17, "span");
        // The moment is the event's own local date and time, shown beside its time zone id. It is
        // not converted to the viewer's zone.
        builder.AddContent(18, Display.Moment(Event.LocalDateTime));
        builder.CloseElement();

        builder.AddContent(19, " ");
        // This is raw markup, so the dot separator is hidden from assistive technology but still
        // shown visually.
        builder.AddMarkupContent(20, "<span class=\"event-meta__separator\" aria-hidden=\"true\">·</span> ");

        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "event-meta__item");
        builder.OpenComponent<Icon>(23);
        builder.AddComponentParameter(24, "Name", "map-pin");
        builder.AddComponentParameter(25, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(26, Event.TimeZoneId);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddContent(27, " ");

        builder.OpenComponent<Icon>(28);
        builder.AddComponentParameter(29, "Name", "chevron-right");
        builder.AddComponentParameter(30, "CssClass", "event-card__chevron");
        builder.CloseComponent();

        builder.CloseElement();

        builder.AddContent(31, " ");

        // Only Event is passed, so Large and ShowBreakdown keep their false defaults. The card
        // therefore gets the compact counter, with the "starts in" label during a countdown.
        builder.OpenComponent<ElapsedCounters>(32);
        builder.AddComponentParameter(33, "Event", Event);
        builder.CloseComponent();

        if (Next is not null)
        {
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "class", "event-card__next");

            builder.OpenComponent<Icon>(36);
            builder.AddComponentParameter(37, "Name", "sparkles");
            builder.AddComponentParameter(38, "Size", 16);
            builder.CloseComponent();

            builder.AddContent(39, " ");

            builder.OpenElement(40, "span");
            // The "next jubilee" prefix is shown only for non-countdown suggestions. For
            // countdowns, Display.Jubilee receives IsCountdown and its text stands alone.
            if (!Next.IsCountdown)
            {
                builder.AddContent(41, L["Card_NextJubilee"].Value);
                builder.AddContent(42, " ");
            }

            builder.OpenElement(43, "strong");
            builder.AddAttribute(44, "class", "nowrap");
            builder.AddContent(45, Display.Jubilee(L, Next.Value, Next.Unit, Next.IsCountdown));
            builder.CloseElement();

            builder.AddContent(46, " ");

            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "nowrap");
            builder.AddContent(49, "· ");
            // The target is shown in the viewer's preferred time zone, unlike the meta line above,
            // which uses the event's own local time.
            builder.AddContent(50, Display.Exact(Next.Target, Preferences.TimeZone));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
