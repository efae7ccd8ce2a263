/*
 * Renders one event as a compact navigation row linking to event/{Id}. The row shows the event
 * icon and name, the event date with its largest elapsed unit, and, when the entry has an upcoming
 * instant, the next jubilee and how many days away it is. Both time-dependent texts read Ticks.Now
 * during rendering. The row does not subscribe to ticks itself, so these texts reflect the moment
 * of the last render.
 */
using Evtatec.Core.Contracts;
using Evtatec.Core.Jubilees;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using NodaTime;

namespace Evtatec.Shared.Components;

/// <summary>
/// A Settings-style navigation row for one event: icon, name, the date and largest unit, the
/// upcoming jubilee, and a chevron.
/// </summary>
public class EventRow : ComponentBase
{
    [Parameter, EditorRequired]
    public required EventListEntry Entry { get; set; }

    /// <summary>
    /// This is a shorthand so the render code can read the entry's event directly.
    /// </summary>
    private EventResponse Event => Entry.Event;

    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Inject]
    private AppPreferences Preferences { get; set; } = default!;

    [Inject]
    private TickService Ticks { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "event-row");
        builder.AddAttribute(2, "href", $"event/{Event.Id}");

        builder.OpenComponent<EventIcon>(3);
        builder.AddComponentParameter(4, "IconKey", Event.IconKey);
        builder.CloseComponent();

        builder.AddContent(5, " ");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "event-row__main");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "event-row__name");
        builder.AddContent(10, Event.Name);
        builder.CloseElement();

        builder.AddContent(11, " ");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "event-row__meta");
        // Only the date part of the event's local date-time is shown; the time of day is dropped.
        builder.AddContent(14, Display.Date(Event.LocalDateTime.Date));
        builder.AddContent(15, " · ");
        // The largest unit is measured from the event start to the current tick time.
        builder.AddContent(16, Display.LargestUnit(L, Display.Start(Event), Ticks.Now));
        builder.CloseElement();

        builder.CloseElement();

        // The pattern match unwraps the nullable instant. With no upcoming instant, the whole
        // jubilee block is omitted and the chevron follows the main text directly.
        if (Entry.UpcomingAt is Instant upcoming)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "event-row__next");
            // The tooltip gives the exact upcoming moment in the viewer's preferred zone, while
            // the visible text only says the relative day.
            builder.AddAttribute(19, "title", Display.Exact(upcoming, Preferences.TimeZone));

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "event-row__jubilee");
            builder.OpenComponent<Icon>(22);
            builder.AddComponentParameter(23, "Name", "sparkles");
            builder.AddComponentParameter(24, "Size", 15);
            builder.CloseComponent();
            builder.AddContent(25, " ");
            JubileeSuggestion? next = Entry.Next;
            // An upcoming instant can exist without a jubilee suggestion. In that case the row
            // labels it as the event's start instead.
            builder.AddContent(26, next is not null
                ? Display.Jubilee(L, next.Value, next.Unit, next.IsCountdown)
                : L["Spotlight_EventStart"].Value);
            builder.CloseElement();

            builder.AddContent(27, " ");

            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "event-row__when");
            // The day difference is counted in the preferred time zone, so the calendar-day
            // boundaries follow the viewer, not the event.
            builder.AddContent(30, Display.RelativeDays(L, upcoming, Ticks.Now, Preferences.TimeZone));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenComponent<Icon>(31);
        builder.AddComponentParameter(32, "Name", "chevron-right");
        builder.AddComponentParameter(33, "CssClass", "event-row__chevron");
        builder.CloseComponent();

        builder.CloseElement();
    }
}
