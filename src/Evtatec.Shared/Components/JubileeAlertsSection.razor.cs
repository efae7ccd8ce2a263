/*
 * Renders and manages the alerts of one event, building the markup by hand through
 * RenderTreeBuilder. OnParametersSet copies the event's alerts into a local list only when a
 * different EventResponse object arrives. It then calls Refresh on every pass, which works out
 * past or future and the suggestion and preset lists from the tick service's current time.
 * Suggestion buttons, chips and the custom form all go through AddAsync, which calls the store,
 * appends the created alert to the local list and turns failures into field errors or a message;
 * DeleteAsync removes alerts the same way. The shared busy flag disables every add and delete
 * control while a store call runs, and each new request carries the day-before switch's value at
 * that moment.
 */
using System.Globalization;
using System.Net;
using Evtatec.Core.Contracts;
using Evtatec.Core.Events;
using Evtatec.Core.Jubilees;
using Evtatec.Core.Time;
using Evtatec.Core.Validation;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using NodaTime;

namespace Evtatec.Shared.Components;

/// <summary>
/// The alerts section of an event page, where its alerts are managed in full: the suggested
/// jubilees (the next round numbers, and the nearest very round one), quick picks by duration and
/// direction, custom values, and the list of active alerts, each removable; plus the day-before
/// reminder that applies to all of them, the notification setup (<see cref="PushSetup"/>) that
/// leads to them, and the countdown markers.
/// </summary>
/// <remarks>
/// The suggestions and quick picks are recalculated on every parameter pass; an alert already in
/// place shows checked and disabled. Errors are handled as in the other sections: a rejected alert
/// gets a message under the field at fault, an unavailable store leaves the section usable.
/// </remarks>
public class JubileeAlertsSection : ComponentBase
{
    /// <summary>The event shown; its alerts are taken from its data each time a new event arrives.</summary>
    [Parameter, EditorRequired] public EventResponse Event { get; set; } = default!;

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    /// <summary>
    /// Supplies the time zone used to turn instants into local dates and times, for suggestion
    /// targets and for next-fire moments.
    /// </summary>
    [Inject] private AppPreferences Preferences { get; set; } = default!;
    /// <summary>
    /// Now is read only inside Refresh, so suggestions and presets keep the time sampled at the
    /// last parameter pass until another pass happens.
    /// </summary>
    [Inject] private TickService Ticks { get; set; } = default!;
    [Inject] private IEventStore Store { get; set; } = default!;

    /// <summary>
    /// The last Event reference seen; comparing by reference lets a re-render with the same object
    /// keep local additions and deletions instead of resetting them from Event.Alerts.
    /// </summary>
    private EventResponse? loaded;
    /// <summary>
    /// Local copy that AddAsync and DeleteAsync change after a successful store call; Event.Alerts
    /// itself is never modified here.
    /// </summary>
    private List<AlertResponse> alerts = new();

    /// <summary>
    /// Next round jubilees merged with very round ones, deduplicated by unit and value, sorted by
    /// target and capped at eight.
    /// </summary>
    private IReadOnlyList<JubileeSuggestion> suggestions = Array.Empty<JubileeSuggestion>();
    private IReadOnlyList<JubileeSuggestion> presets = Array.Empty<JubileeSuggestion>();
    /// <summary>
    /// Empty for past events, so RenderCountdownPresets only ever runs with real data.
    /// </summary>
    private IReadOnlyList<JubileeSuggestion> countdownPresets = Array.Empty<JubileeSuggestion>();

    /// <summary>
    /// Computed once per new event object; Refresh compares it with the current time.
    /// </summary>
    private ZonedDateTime start;
    /// <summary>
    /// True while start lies strictly after now; it switches headings, shows the countdown group
    /// and the direction select, and decides the custom alert's kind.
    /// </summary>
    private bool isFuture;
    /// <summary>
    /// Defaults to on and is read when a request is built, so flipping it affects only alerts added
    /// afterwards.
    /// </summary>
    private bool remindDayBefore = true;

    /// <summary>
    /// Null while the field is empty; AddCustomAsync rejects null with a Required error and resets
    /// it to null after a successful add.
    /// </summary>
    private long? customValue;
    private TimeUnit customUnit = TimeUnit.Days;
    /// <summary>
    /// Used only for future events; for a past event AddCustomAsync forces Milestone whatever is
    /// selected.
    /// </summary>
    private AlertKind customKind = AlertKind.Countdown;
    /// <summary>
    /// Set for the duration of a store call; every add and delete control reads it for its disabled
    /// state.
    /// </summary>
    private bool busy;
    /// <summary>
    /// One general message shown under the form, cleared at the start of each add or delete.
    /// </summary>
    private string? message;
    /// <summary>
    /// Field errors keyed by field name; the FieldError below the form reads only the Value key.
    /// </summary>
    private IReadOnlyDictionary<string, string[]> errors = new Dictionary<string, string[]>();

    /// <summary>
    /// Sequence numbers are fixed literals per call site, which the Blazor diff relies on; groups
    /// render in a fixed order, with suggestions skipped when empty and countdown presets only for
    /// future events.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "section");
        builder.AddAttribute(2, "aria-labelledby", "alerts-title");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card section-card alerts");

        RenderHeader(builder);

        builder.OpenComponent<PushSetup>(5);
        builder.CloseComponent();

        RenderDayBeforeSwitch(builder);

        if (suggestions.Count > 0)
        {
            RenderSuggestions(builder);
        }

        if (isFuture)
        {
            RenderCountdownPresets(builder);
        }

        RenderPresets(builder);
        RenderCustom(builder);
        RenderActive(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "header");
        builder.AddAttribute(11, "class", "alerts__header");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "alerts__icon");
        builder.AddAttribute(14, "aria-hidden", "true");
        builder.OpenComponent<Icon>(15);
        builder.AddComponentParameter(16, "Name", "bell");
        builder.AddComponentParameter(17, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.OpenElement(19, "h2");
        builder.AddAttribute(20, "id", "alerts-title");
        builder.AddAttribute(21, "class", "alerts__title");
        builder.AddContent(22, L["Alerts_Title"]);
        builder.CloseElement();
        builder.OpenElement(23, "p");
        builder.AddAttribute(24, "class", "alerts__subtitle");
        builder.AddContent(25, L["Alerts_Subtitle"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderDayBeforeSwitch(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "label");
        builder.AddAttribute(31, "class", "switch");

        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "type", "checkbox");
        builder.AddAttribute(34, "role", "switch");
        builder.AddAttribute(35, "checked", BindConverter.FormatValue(remindDayBefore));
        // The binder writes the checkbox state back into remindDayBefore; SetUpdatesAttributeName
        // tells the renderer that this handler updates the checked attribute.
        builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, value => remindDayBefore = value, remindDayBefore));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();

        builder.AddMarkupContent(37, "<span class=\"switch__track\" aria-hidden=\"true\"></span>");

        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "switch__text");
        builder.AddContent(40, L["Alerts_DayBefore"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderSuggestions(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "alerts__group");

        builder.OpenElement(52, "h3");
        builder.AddAttribute(53, "class", "group-label");
        // A future event gets the countdown wording, because its suggestions then count down to
        // the start.
        builder.AddContent(54, isFuture ? L["Alerts_NextRoundCountdown"] : L["Alerts_NextRound"]);
        builder.CloseElement();

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "suggestions");
        foreach (var suggestion in suggestions)
        {
            // Scans the local alerts for this suggestion; the result drives the class, the
            // disabled state and the icon.
            var exists = Exists(suggestion);

            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            // Null halves concatenate as empty text, so a very round suggestion already set yields
            // "suggestion suggestion--round is-active".
            builder.AddAttribute(59, "class", "suggestion " + (suggestion.IsVeryRound ? "suggestion--round" : null) + " " + (exists ? "is-active" : null));
            // Disabled once set, so the same suggestion cannot be added twice from here.
            builder.AddAttribute(60, "disabled", busy || exists);
            // Each foreach iteration has its own suggestion variable, so every button adds the
            // suggestion it shows.
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddJubileeAsync(suggestion)));
            builder.AddAttribute(62, "title", suggestion.IsVeryRound ? L["Alerts_VeryRound"].Value : null);

            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "suggestion__value");
            builder.AddContent(65, Display.Jubilee(L, suggestion.Value, suggestion.Unit, suggestion.IsCountdown));
            builder.CloseElement();

            // The target is an instant; it is shown as a date and exact time in the preferred time
            // zone.
            var target = suggestion.Target.InZone(Preferences.TimeZone).LocalDateTime;
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "suggestion__date");
            builder.AddContent(68, Display.Date(target.Date));
            builder.AddContent(69, " ");
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "nowrap");
            builder.AddMarkupContent(72, "· ");
            builder.AddContent(73, Display.ExactTime(target.TimeOfDay));
            builder.CloseElement();
            builder.CloseElement();

            if (suggestion.IsVeryRound)
            {
                // Repeats the very round note from the title as hidden text for assistive
                // technology.
                builder.OpenElement(74, "span");
                builder.AddAttribute(75, "class", "visually-hidden");
                builder.AddContent(76, L["Alerts_VeryRound"]);
                builder.CloseElement();
            }

            builder.OpenComponent<Icon>(77);
            builder.AddComponentParameter(78, "Name", exists ? "check" : "plus");
            builder.AddComponentParameter(79, "Size", 18);
            builder.AddComponentParameter(80, "CssClass", "suggestion__action");
            builder.CloseComponent();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderCountdownPresets(RenderTreeBuilder builder)
    {
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "alerts__group");

        builder.OpenElement(92, "h3");
        builder.AddAttribute(93, "class", "group-label");
        builder.AddContent(94, L["Alerts_QuickAddCountdown"]);
        builder.CloseElement();

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "chips");
        foreach (var preset in countdownPresets)
        {
            // Countdown chips use the countdown wording, and each is active once an alert of the
            // same kind, value and unit exists.
            builder.AddContent(97, Chip(Display.Jubilee(L, preset.Value, preset.Unit, true), Exists(preset), () => AddJubileeAsync(preset)));
        }
        // The event start chip carries no value or unit and counts as set once any EventStart
        // alert exists.
        builder.AddContent(98, Chip(L["Alerts_EventStart"], Has(AlertKind.EventStart),
            () => AddAsync(new AlertRequest(AlertKind.EventStart, null, null, remindDayBefore))));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderPresets(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "alerts__group");

        builder.OpenElement(102, "h3");
        builder.AddAttribute(103, "class", "group-label");
        builder.AddContent(104, isFuture ? L["Alerts_QuickAddAfter"] : L["Alerts_QuickAdd"]);
        builder.CloseElement();

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "chips");
        foreach (var preset in presets)
        {
            // These chips show plain quantities; AddJubileeAsync gives each the kind that KindOf
            // derives from the preset.
            builder.AddContent(107, Chip(Display.Quantity(L, preset.Value, preset.Unit), Exists(preset), () => AddJubileeAsync(preset)));
        }
        // Like the event start chip, the anniversary chip has no value or unit and is matched by
        // kind alone.
        builder.AddContent(108, Chip(L["Alerts_Anniversary"], Has(AlertKind.Anniversary),
            () => AddAsync(new AlertRequest(AlertKind.Anniversary, null, null, remindDayBefore))));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderCustom(RenderTreeBuilder builder)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "alerts__group");

        builder.OpenElement(112, "h3");
        builder.AddAttribute(113, "class", "group-label");
        builder.OpenElement(114, "label");
        builder.AddAttribute(115, "for", "custom-value");
        builder.AddContent(116, L["Alerts_Custom"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(117, "form");
        builder.AddAttribute(118, "class", "custom-alert " + (isFuture ? "custom-alert--direction" : null));
        // Submitting the form, by button or Enter, runs AddCustomAsync.
        builder.AddAttribute(119, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddCustomAsync));

        builder.OpenElement(120, "input");
        builder.AddAttribute(121, "id", "custom-value");
        builder.AddAttribute(122, "class", "input");
        builder.AddAttribute(123, "type", "number");
        builder.AddAttribute(124, "inputmode", "numeric");
        // These are browser hints only; AddCustomAsync checks just for a missing value and leaves
        // range checks to the store's BadRequest reply.
        builder.AddAttribute(125, "min", "1");
        builder.AddAttribute(126, "step", "1");
        builder.AddAttribute(127, "placeholder", L["Alerts_CustomPlaceholder"]);
        builder.AddAttribute(128, "aria-describedby", "Value-error");
        // Invariant culture keeps the number format in the value attribute independent of the UI
        // culture.
        builder.AddAttribute(129, "value", BindConverter.FormatValue(customValue, CultureInfo.InvariantCulture));
        builder.AddAttribute(130, "onchange", EventCallback.Factory.CreateBinder(this, value => customValue = value, customValue, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(131, "select");
        builder.AddAttribute(132, "class", "input custom-alert__unit");
        builder.AddAttribute(133, "aria-label", L["Alerts_Unit"]);
        builder.AddAttribute(134, "value", BindConverter.FormatValue(customUnit));
        builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, value => customUnit = value, customUnit));
        builder.SetUpdatesAttributeName("value");
        foreach (var unit in Display.CounterUnits)
        {
            builder.OpenElement(136, "option");
            builder.AddAttribute(137, "value", unit);
            builder.AddContent(138, Display.Unit(L, unit, 2));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Only future events choose a direction; past events always get elapsed-time alerts.
        if (isFuture)
        {
            builder.OpenElement(139, "select");
            builder.AddAttribute(140, "class", "input custom-alert__direction");
            builder.AddAttribute(141, "aria-label", L["Alerts_Direction"]);
            builder.AddAttribute(142, "value", BindConverter.FormatValue(customKind));
            builder.AddAttribute(143, "onchange", EventCallback.Factory.CreateBinder(this, value => customKind = value, customKind));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(144, "option");
            builder.AddAttribute(145, "value", AlertKind.Countdown);
            builder.AddContent(146, L["Alerts_Direction_Countdown"]);
            builder.CloseElement();
            builder.OpenElement(147, "option");
            builder.AddAttribute(148, "value", AlertKind.Milestone);
            builder.AddContent(149, L["Alerts_Direction_After"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(150, "button");
        builder.AddAttribute(151, "type", "submit");
        builder.AddAttribute(152, "class", "btn btn-primary custom-alert__add");
        builder.AddAttribute(153, "disabled", busy);
        builder.AddAttribute(154, "aria-label", L["Alerts_Add"]);
        builder.AddAttribute(155, "title", L["Alerts_Add"]);
        builder.OpenComponent<Icon>(156);
        builder.AddComponentParameter(157, "Name", "plus");
        builder.AddComponentParameter(158, "Size", 20);
        builder.AddComponentParameter(159, "StrokeWidth", "2");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // AddAsync folds every BadRequest error under Value, so this single FieldError shows them
        // all.
        builder.OpenComponent<FieldError>(160);
        builder.AddComponentParameter(161, "Field", "Value");
        builder.AddComponentParameter(162, "Errors", errors);
        builder.CloseComponent();

        // General failures, duplicates and limit messages appear here with role alert, so they are
        // announced.
        if (message != null)
        {
            builder.OpenElement(163, "p");
            builder.AddAttribute(164, "class", "field-error");
            builder.AddAttribute(165, "role", "alert");
            builder.AddContent(166, message);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderActive(RenderTreeBuilder builder)
    {
        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "alerts__group");

        builder.OpenElement(172, "h3");
        builder.AddAttribute(173, "class", "group-label");
        // The count goes in as a format argument of the localized heading.
        builder.AddContent(174, L["Alerts_Active", alerts.Count]);
        builder.CloseElement();

        if (alerts.Count == 0)
        {
            builder.OpenElement(175, "p");
            builder.AddAttribute(176, "class", "field-hint");
            builder.AddContent(177, L["Alerts_None"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(178, "ul");
            builder.AddAttribute(179, "class", "alert-list");
            foreach (var alert in alerts)
            {
                // An alert with no next fire time is finished; it gets the is-done class, a check
                // icon and the done text from Next.
                var done = alert.NextFireAt is null;

                builder.OpenElement(180, "li");
                builder.AddAttribute(181, "class", "alert-list__item " + (done ? "is-done" : null));

                builder.OpenElement(182, "span");
                builder.AddAttribute(183, "class", "alert-list__icon");
                builder.AddAttribute(184, "aria-hidden", "true");
                builder.OpenComponent<Icon>(185);
                builder.AddComponentParameter(186, "Name", done ? "check" : "bell");
                builder.AddComponentParameter(187, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(188, "div");
                builder.AddAttribute(189, "class", "alert-list__body");
                builder.OpenElement(190, "span");
                builder.AddAttribute(191, "class", "alert-list__title");
                builder.AddContent(192, Label(alert));
                builder.CloseElement();
                builder.OpenElement(193, "span");
                builder.AddAttribute(194, "class", "alert-list__meta");
                builder.AddContent(195, Next(alert));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(196, "button");
                builder.AddAttribute(197, "type", "button");
                builder.AddAttribute(198, "class", "icon-btn icon-btn--danger");
                builder.AddAttribute(199, "disabled", busy);
                // The lambda captures this iteration's alert, so each button deletes its own row.
                builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(alert)));
                builder.AddAttribute(201, "aria-label", L["Alerts_Delete", Label(alert)]);
                builder.AddAttribute(202, "title", L["Alerts_Delete", Label(alert)]);
                builder.OpenComponent<Icon>(203);
                builder.AddComponentParameter(204, "Name", "trash");
                builder.AddComponentParameter(205, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Example: the parent re-renders with the same EventResponse after an alert was added, so
        // the local list keeps it; a new object, even for the same event, replaces the list with
        // its Alerts.
        if (!ReferenceEquals(loaded, Event))
        {
            loaded = Event;
            start = Display.Start(Event);                // the fixed start
            alerts = Event.Alerts.ToList();              // the alerts as the store returned them
        }

        // Runs even when the event is unchanged, so each parameter pass recomputes against a fresh
        // now.
        Refresh();
    }

    /// <summary>
    /// Recalculates the suggestions, the quick picks and whether the event is past or future, as of now.
    /// </summary>
    private void Refresh()
    {
        var now = Ticks.Now;
        // An event starting exactly now counts as past, since the comparison is strict.
        isFuture = start.ToInstant() > now;

        // Concat puts Suggest's results first and DistinctBy keeps the first item per unit and
        // value, so on overlap the item from Suggest is kept and the very round one is dropped;
        // the merged list is then ordered by target and cut to eight.
        suggestions = JubileeSuggester.Suggest(start, now, 6)
            .Concat(JubileeSuggester.VeryRound(start, now))
            .DistinctBy(s => (s.Unit, s.Value))
            .OrderBy(s => s.Target)
            .Take(8).ToList();

        // Recomputed every pass, like the suggestions, from the same start and now.
        presets = QuickAddPresets.Upcoming(start, now);
        countdownPresets = isFuture ? QuickAddPresets.UpcomingCountdown(start, now) : Array.Empty<JubileeSuggestion>();  // future: the markers before it
    }

    /// <summary>
    /// A quick-pick chip: checked when its alert is already in place, otherwise pressable to add
    /// it.
    /// </summary>
    private RenderFragment Chip(string label, bool active, Func<Task> add) => builder =>
    {
        builder.OpenElement(210, "button");
        builder.AddAttribute(211, "type", "button");
        builder.AddAttribute(212, "class", "chip " + (active ? "is-active" : null));
        // Disabled while busy or once active, so a chip cannot add its alert twice.
        builder.AddAttribute(213, "disabled", busy || active);
        // The add delegate runs through an EventCallback bound to this component, so the component
        // re-renders after it.
        builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, add));
        if (active)
        {
            builder.OpenComponent<Icon>(215);
            builder.AddComponentParameter(216, "Name", "check");
            builder.AddComponentParameter(217, "Size", 16);
            builder.CloseComponent();
        }
        builder.AddContent(218, label);
        builder.CloseElement();
    };

    /// <summary>The direction of a suggested jubilee: a countdown for a marker before the event, elapsed time otherwise.</summary>
    private static AlertKind KindOf(JubileeSuggestion s) => s.IsCountdown ? AlertKind.Countdown : AlertKind.Milestone;

    /// <summary>
    /// Matches kind, value and unit together; a countdown suggestion of 100 days does not match a
    /// Milestone alert of 100 days.
    /// </summary>
    private bool Exists(JubileeSuggestion s) => alerts.Any(
        a => a.Kind == KindOf(s) && a.Value == s.Value && a.Unit == s.Unit);

    /// <summary>
    /// Matches by kind alone, which suits the anniversary and event start alerts that carry no
    /// value.
    /// </summary>
    private bool Has(AlertKind kind) => alerts.Any(a => a.Kind == kind);

    /// <summary>An alert's label: "113 days", "1 year to go", "Every anniversary", "When it starts".</summary>
    private string Label(AlertResponse alert) => alert.Kind switch
    {
        AlertKind.Milestone => Display.Quantity(L, alert.Value.GetValueOrDefault(), alert.Unit ?? TimeUnit.Days),
        AlertKind.Countdown => Display.Jubilee(L, alert.Value.GetValueOrDefault(), alert.Unit ?? TimeUnit.Days, true),
        AlertKind.Anniversary => L["Alerts_Anniversary"],
        _ => L["Alerts_EventStart"]
    };

    /// <summary>The alert's next notification (in the display time zone), or that it is done.</summary>
    private string Next(AlertResponse alert)
    {
        // The pattern both tests for null and unwraps the value into fireAt.
        if (alert.NextFireAt is not { } fireAt)
        {
            return L["Alerts_Done"];
        }

        // The instant is converted to the preferred time zone before it is formatted.
        var moment = Display.Moment(fireAt.InZone(Preferences.TimeZone).LocalDateTime);
        // A next firing of kind DayBefore is worded as a reminder; any other kind as the
        // notification itself.
        return alert.NextFireKind == FireKind.DayBefore
            ? L["Alerts_NextReminder", moment]
            : L["Alerts_NextNotification", moment];
    }

    /// <summary>Sets the alert for a suggested jubilee, in its direction.</summary>
    private Task AddJubileeAsync(JubileeSuggestion s) => AddAsync(
        new AlertRequest(KindOf(s), s.Value, s.Unit, RemindDayBefore: remindDayBefore));

    /// <summary>Sets the alert typed in: in the chosen direction, or after the event once it has passed.</summary>
    private async Task AddCustomAsync()
    {
        // A missing value sets a Required error under Value and returns without calling the store
        // or touching busy.
        if (customValue is not { } value)
        {
            errors = new Dictionary<string, string[]> { ["Value"] = new[] { ValidationCodes.Required } };
            return;
        }

        // Past events ignore the direction select and always add a Milestone.
        var kind = isFuture ? customKind : AlertKind.Milestone;
        if (await AddAsync(new AlertRequest(kind, value, customUnit, RemindDayBefore: remindDayBefore)))
        {
            // The field is cleared only on success, so a rejected value stays for editing.
            customValue = null;
        }
    }

    /// <summary>
    /// Sets the alert through <see cref="IEventStore.CreateAlertAsync"/> and adds it to the list; a
    /// rejected request, a duplicate and a reached limit each get their own message.
    /// True when it is in place.
    /// </summary>
    private async Task<bool> AddAsync(AlertRequest request)
    {
        // Set before the first await, so the render that follows the handler's synchronous part
        // already shows the controls disabled.
        busy = true;
        message = null;
        // Earlier field errors are cleared so that only this request's errors are shown.
        errors = new Dictionary<string, string[]>();
        try
        {
            var created = await Store.CreateAlertAsync(Event.Id, request);
            // The created alert is appended, so the list shows the store's order followed by
            // additions in the order they were made.
            alerts.Add(created);
            return true;
        }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.BadRequest)
        {
            // If the store names Value, its dictionary is used as is; otherwise every message is
            // moved under Value, so {"Unit": ["x"]} becomes {"Value": ["x"]} and stays visible.
            errors = ex.Errors.ContainsKey("Value")
                ? ex.Errors
                : new Dictionary<string, string[]> { ["Value"] = ex.Errors.Values.SelectMany(v => v).ToArray() };
        }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.Conflict)    // a duplicate or the limit, which the store guards
        {
            // The code "duplicate" gets the duplicate text; any other conflict code gets the limit
            // text.
            message = ex.Code == "duplicate" ? L["Alerts_Duplicate"] : L["Alerts_LimitReached"];
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Other ApiException statuses and HttpRequestException end here; any other exception
            // type propagates after finally runs.
            message = L["Common_Error"];
        }
        finally
        {
            // Runs on success and on every failure, including exceptions that propagate, so the
            // controls are enabled again.
            busy = false;
        }

        // Reached only after a caught failure; callers use false to keep their input.
        return false;
    }

    private async Task DeleteAsync(AlertResponse alert)
    {
        // Field errors from an earlier add are not cleared here, only the general message.
        busy = true;
        message = null;
        try
        {
            await Store.DeleteAlertAsync(Event.Id, alert.Id);
            // The row leaves the local list only after the store call returns without an
            // exception.
            alerts.Remove(alert);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // On failure the alert stays in the list, and the general error text appears under the
            // form.
            message = L["Common_Error"];
        }
        finally
        {
            busy = false;
        }
    }
}
