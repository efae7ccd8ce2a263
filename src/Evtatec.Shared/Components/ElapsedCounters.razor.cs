/*
 * Shows a live count since an event, or a live countdown to it, refreshing on every tick from the
 * injected TickService. OnInitialized subscribes OnTick and Dispose unsubscribes it, so the
 * subscription lasts exactly as long as the component. OnParametersSet and each tick both go
 * through Recalculate, which compares the tick clock with the event start. It then fills the
 * shared totals, and the breakdown too when ShowBreakdown is set. BuildRenderTree only reads those
 * fields.
 */
using Evtatec.Core.Contracts;
using Evtatec.Core.Time;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using NodaTime;

namespace Evtatec.Shared.Components;

/// <summary>
/// A live count since (or a live countdown until) an event. Renders the counter units as big
/// figures and, optionally, the verbose breakdown such as <c>3 years · 2 months · 4 days</c>
/// followed by an <c>hh:mm:ss</c> clock.
/// </summary>
public class ElapsedCounters : ComponentBase, IDisposable
{
    [Parameter, EditorRequired]
    public required EventResponse Event { get; set; }

    [Parameter]
    public bool Large { get; set; }

    [Parameter]
    public bool ShowBreakdown { get; set; }

    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Inject]
    private TickService Ticks { get; set; } = default!;

    /// <summary>
    /// Both start at zero so that a render before the first Recalculate still has values to show.
    /// </summary>
    private ElapsedTotals totals = ElapsedTotals.Zero;
    private ElapsedBreakdown breakdown = ElapsedBreakdown.Zero;

    private ZonedDateTime start;
    private bool countdown;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // A null attribute value makes Blazor leave the class out, so only a countdown gets the
        // countdown class.
        builder.AddAttribute(1, "class", countdown ? "countdown" : null);

        // The "starts in" label appears only in the compact layout. Large counters never show it.
        if (countdown && !Large)
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "countdown__label");
            builder.AddContent(4, L["Event_StartsIn"].Value);
            builder.CloseElement();
        }

        if (ShowBreakdown)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "breakdown");

            List<string> parts = BreakdownParts();
            // If every calendar unit is zero, the parts paragraph is skipped and only the clock
            // below is shown.
            if (parts.Count > 0)
            {
                builder.OpenElement(7, "p");
                builder.AddAttribute(8, "class", "breakdown__parts");
                for (int i = 0; i < parts.Count; i++)
                {
                    builder.OpenElement(9, "span");
                    builder.AddAttribute(10, "class", "nowrap");
                    // A null content adds nothing, so the separator goes before every part except
                    // the first. For the parts "3 years" and "2 months", this renders "3 years "
                    // then "· 2 months ".
                    builder.AddContent(11, i > 0 ? "· " : null);
                    builder.AddContent(12, parts[i]);
                    builder.CloseElement();
                    builder.AddContent(13, " ");
                }
                builder.CloseElement();
            }

            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "breakdown__clock");
            builder.AddAttribute(16, "aria-live", "off");
            // The 00 format pads each field to two digits, so 5 hours, 7 minutes and 9 seconds
            // renders as "05:07:09".
            builder.AddContent(17, $"{breakdown.Hours:00}:{breakdown.Minutes:00}:{breakdown.Seconds:00}");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(18, "div");
        // When Large is false the string concatenation gives "counters " with a trailing space,
        // which is still a valid class list.
        builder.AddAttribute(19, "class", "counters " + (Large ? "counters--large" : null));
        builder.AddAttribute(20, "aria-live", "off");
        foreach (TimeUnit unit in Display.CounterUnits)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "counter");

            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "counter__value");
            // Each unit reads its own total, taken from the totals computed by the last
            // Recalculate.
            builder.AddContent(25, Display.Number(totals.Get(unit)));
            builder.CloseElement();

            builder.AddContent(26, " ");

            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "counter__label");
            builder.AddContent(29, Display.Unit(L, unit, 2));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized() => Ticks.Subscribe(OnTick);

    protected override void OnParametersSet()
    {
        // The start is recomputed whenever parameters change, so a different Event takes effect.
        // Recalculating at once means the next render shows fresh totals rather than those of the
        // previous event.
        start = Display.Start(Event);
        Recalculate();
    }

    private void OnTick()
    {
        // The tick may fire off the render path, so it must marshal onto the Blazor
        // synchronisation context before the component re-renders.
        _ = InvokeAsync(() =>
        {
            Recalculate();
            StateHasChanged();
        });
    }

    private void Recalculate()
    {
        Instant now = Ticks.Now;
        // Strictly earlier means countdown. At the exact start instant the component switches to
        // elapsed mode with zero totals.
        countdown = now < start.ToInstant();
        totals = countdown ? TimeCalculator.RemainingTotals(start, now) : TimeCalculator.Totals(start, now);

        if (ShowBreakdown)
        {
            // Without ShowBreakdown, the breakdown is not refreshed and keeps its previous value,
            // because nothing renders it.
            breakdown = countdown ? TimeCalculator.RemainingBreakdown(start, now) : TimeCalculator.Breakdown(start, now);
        }
    }

    private List<string> BreakdownParts()
    {
        var parts = new List<string>();
        // Zero-valued units are dropped. For example, with years 0, months 2, weeks 0 and days 4,
        // this yields only the months and days parts.
        void Add(long value, TimeUnit unit)
        {
            if (value > 0)
            {
                parts.Add(Display.Quantity(L, value, unit));
            }
        }

        Add(breakdown.Years, TimeUnit.Years);
        Add(breakdown.Months, TimeUnit.Months);
        Add(breakdown.Weeks, TimeUnit.Weeks);
        Add(breakdown.Days, TimeUnit.Days);
        return parts;
    }

    /// <summary>
    /// This pairs with the Subscribe in OnInitialized, so the tick service stops calling back into
    /// a removed component.
    /// </summary>
    public void Dispose() => Ticks.Unsubscribe(OnTick);
}
