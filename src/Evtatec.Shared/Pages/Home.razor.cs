/*
 * Renders the start page as a hand-built render tree. On initialization it loads preferences, then
 * the events, and turns each event into an entry using one shared current instant. It picks the
 * spotlight as the entry with the earliest upcoming time and fills shown through Arrange.
 * Rendering takes the first matching branch: error with retry, loading, empty state, or the full
 * wall with spotlight, toolbar, optional search note and rows or cards. The fields entries, shown,
 * spotlight, query and failed are the shared state. shown is a cached result, so Arrange must run
 * again whenever entries, the query or the sort changes.
 */
using Evtatec.Shared.Components;
using Evtatec.Shared.Services;
using Evtatec.Shared.Localization;
using Evtatec.Core.Contracts;
using Evtatec.Core.Jubilees;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using NodaTime;

namespace Evtatec.Shared.Pages;

[Route("/")]
public class Home : ComponentBase
{
    [Inject] IStringLocalizer<AppStrings> L { get; set; } = null!;
    [Inject] AppPreferences Preferences { get; set; } = null!;
    /// <summary>
    /// Supplies the current instant, read once per load for building entries and again on every
    /// render for the spotlight badge.
    /// </summary>
    [Inject] TickService Ticks { get; set; } = null!;
    [Inject] IEventStore Store { get; set; } = null!;

    /// <summary>
    /// Null until a load succeeds, and the render shows the loading view while it is null.
    /// </summary>
    IReadOnlyList<EventListEntry>? entries;
    /// <summary>
    /// The filtered and sorted output of Arrange, which is what the list renders; it is never null.
    /// </summary>
    IReadOnlyList<EventListEntry> shown = Array.Empty<EventListEntry>();
    /// <summary>
    /// Null when no entry has an UpcomingAt, and in that case no spotlight is drawn.
    /// </summary>
    EventListEntry? spotlight;
    /// <summary>
    /// Raw search text; Arrange applies it only while ShowSearch holds.
    /// </summary>
    string? query;
    /// <summary>
    /// Set when a load throws one of the caught exception types; it is checked before entries, so
    /// the error view takes precedence over loading.
    /// </summary>
    bool failed;

    /// The bar only earns its place once the wall has something to search.
    bool ShowSearch => entries?.Count >= EventList.SearchFrom;

    /// <summary>
    /// Because this requires ShowSearch, text left in query has no effect if a reload drops the
    /// count below EventList.SearchFrom.
    /// </summary>
    bool Searching => ShowSearch && !string.IsNullOrWhiteSpace(query);

    /// <summary>
    /// Each call site uses a fixed literal sequence number that Blazor's diffing relies on, so
    /// numbers must stay unique and must not be computed. The early returns are ordered error,
    /// loading, empty, then the full wall.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The tab title is the localized page title followed by the app suffix.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Home_Title"].Value);
            title.AddMarkupContent(3, " · Evtatec");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "page-title");
        builder.AddContent(10, L["Home_Title"].Value);
        builder.CloseElement();
        // The count subtitle appears only after loading. Exactly 1 uses Home_Count_One; any other
        // count, such as 3, uses Home_Count_Other with 3 as its argument, and 0 also takes this
        // path.
        if (entries is not null)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "page-subtitle");
            builder.AddContent(13, (entries.Count == 1 ? L["Home_Count_One"] : L["Home_Count_Other", entries.Count]).Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (failed)
        {
            builder.OpenComponent<StateViews>(14);
            builder.AddComponentParameter(15, "Kind", "error");
            // Retry calls LoadAsync again. Passing this as the receiver makes the page re-render
            // once the handler finishes.
            builder.AddComponentParameter(16, "OnRetry", EventCallback.Factory.Create(this, LoadAsync));
            builder.CloseComponent();
            return;
        }

        if (entries is null)
        {
            builder.OpenComponent<StateViews>(17);
            builder.AddComponentParameter(18, "Kind", "loading");
            builder.CloseComponent();
            return;
        }

        // With no events the page shows the create link and returns early, so no toolbar or list
        // is built.
        if (entries.Count == 0)
        {
            builder.OpenElement(19, "section");
            builder.AddAttribute(20, "class", "card empty-state");
            builder.OpenComponent<BrandMark>(21);
            builder.AddComponentParameter(22, "Size", "lg");
            builder.CloseComponent();
            builder.AddMarkupContent(23, "\r\n        ");
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "empty-state__title");
            builder.AddContent(26, L["Home_EmptyTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n        ");
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "empty-state__text");
            builder.AddContent(30, L["Home_EmptyText"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n        ");
            builder.OpenElement(32, "a");
            builder.AddAttribute(33, "class", "btn btn-primary");
            builder.AddAttribute(34, "href", "event/new");
            builder.OpenComponent<Icon>(35);
            builder.AddComponentParameter(36, "Name", "plus");
            builder.AddComponentParameter(37, "Size", 18);
            builder.CloseComponent();
            builder.AddMarkupContent(38, "\r\n            ");
            builder.AddContent(39, L["Nav_NewEvent"].Value);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Draws only when there is a spotlight with a non-null UpcomingAt, which is bound to at.
        // It is hidden while a search is active, so results come first.
        if (spotlight is { UpcomingAt: { } at } && !Searching)
        {
            var next = spotlight.Next;
            builder.OpenElement(40, "a");
            builder.AddAttribute(41, "class", "spotlight");
            builder.AddAttribute(42, "href", "event/" + spotlight.Event.Id);
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "spotlight__label");
            builder.AddContent(45, L["Spotlight_Label"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n            ");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "spotlight__value");
            // If Next is null, the fixed Spotlight_EventStart text is shown instead of a jubilee.
            builder.AddContent(49, next is not null
                ? Display.Jubilee(L, next.Value, next.Unit, next.IsCountdown)
                : L["Spotlight_EventStart"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(50, "\r\n            ");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "spotlight__event");
            builder.OpenComponent<EventIcon>(53);
            builder.AddComponentParameter(54, "IconKey", spotlight.Event.IconKey);
            builder.AddComponentParameter(55, "Size", "sm");
            builder.AddComponentParameter(56, "OnDark", true);
            builder.CloseComponent();
            builder.AddMarkupContent(57, "\r\n                ");
            builder.AddContent(58, spotlight.Event.Name);
            builder.CloseElement();
            builder.AddMarkupContent(59, "\r\n            ");
            builder.OpenElement(60, "span");
            builder.AddAttribute(61, "class", "spotlight__footer");
            builder.OpenElement(62, "span");
            // The exact time is formatted in the user's time zone preference.
            builder.AddContent(63, Display.Exact(at, Preferences.TimeZone));
            builder.CloseElement();
            builder.AddMarkupContent(64, "\r\n                ");
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "class", "spotlight__badge");
            // The day badge is measured from Ticks.Now at render time, not from the instant used
            // when the entries were built.
            builder.AddContent(67, Display.RelativeDays(L, at, Ticks.Now, Preferences.TimeZone));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "list-toolbar");
        // The search box appears only once the entry count reaches EventList.SearchFrom.
        if (ShowSearch)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "list-search");
            builder.OpenComponent<Icon>(72);
            builder.AddComponentParameter(73, "Name", "search");
            builder.AddComponentParameter(74, "Size", 18);
            builder.AddComponentParameter(75, "CssClass", "list-search__icon");
            builder.CloseComponent();
            builder.AddMarkupContent(76, "\r\n                ");
            builder.OpenElement(77, "input");
            builder.AddAttribute(78, "type", "search");
            builder.AddAttribute(79, "class", "input list-search__input");
            builder.AddAttribute(80, "placeholder", L["List_Search"].Value);
            builder.AddAttribute(81, "aria-label", L["List_Search"].Value);
            // This is a hand-written two-way binding: the value comes from query, and every input
            // event stores the text and re-runs Arrange, so results update on each keystroke.
            builder.AddAttribute(82, "value", BindConverter.FormatValue(query));
            builder.AddAttribute(83, "oninput", EventCallback.Factory.CreateBinder(this, value =>
            {
                query = value;
                Arrange();
            }, query));
            // Marks value as the attribute the oninput handler updates, so the renderer keeps the
            // box in step with query.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(84, "label");
        builder.AddAttribute(85, "class", "list-sort");
        builder.OpenComponent<Icon>(86);
        builder.AddComponentParameter(87, "Name", "arrow-up-down");
        builder.AddComponentParameter(88, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(89, "\r\n            ");
        builder.OpenElement(90, "span");
        builder.AddAttribute(91, "class", "visually-hidden");
        builder.AddContent(92, L["List_Sort"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(93, "\r\n            ");
        builder.OpenElement(94, "select");
        builder.AddAttribute(95, "class", "list-sort__select");
        // The current sort preference picks the selected option. A change goes to
        // SortChangedAsync, which saves the choice and re-arranges.
        builder.AddAttribute(96, "value", Preferences.ListSort);
        builder.AddAttribute(97, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SortChangedAsync));
        // One option for each entry in EventList.Sorts; its label key is List_Sort_ followed by
        // the sort value.
        foreach (var sort in EventList.Sorts)
        {
            builder.OpenElement(98, "option");
            builder.AddAttribute(99, "value", sort);
            builder.AddContent(100, L["List_Sort_" + sort].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(101, "\r\n        ");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "view-toggle");
        builder.AddAttribute(104, "role", "group");
        builder.AddAttribute(105, "aria-label", L["List_View"].Value);
        builder.OpenElement(106, "button");
        builder.AddAttribute(107, "type", "button");
        // is-selected and aria-pressed both follow CompactList, so exactly one of the two toggle
        // buttons reads as selected.
        builder.AddAttribute(108, "class", "view-toggle__option " + (Preferences.CompactList ? "is-selected" : null));
        builder.AddAttribute(109, "aria-pressed", Preferences.CompactList ? "true" : "false");
        builder.AddAttribute(110, "title", L["List_Compact"].Value);
        builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetCompactAsync(true)));
        builder.OpenComponent<Icon>(112);
        builder.AddComponentParameter(113, "Name", "list");
        builder.AddComponentParameter(114, "Size", 18);
        builder.CloseComponent();
        builder.OpenElement(115, "span");
        builder.AddAttribute(116, "class", "view-toggle__text");
        builder.AddContent(117, L["List_Compact"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(118, "\r\n            ");
        builder.OpenElement(119, "button");
        builder.AddAttribute(120, "type", "button");
        builder.AddAttribute(121, "class", "view-toggle__option " + (Preferences.CompactList ? null : "is-selected"));
        builder.AddAttribute(122, "aria-pressed", Preferences.CompactList ? "false" : "true");
        builder.AddAttribute(123, "title", L["List_Detailed"].Value);
        builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetCompactAsync(false)));
        builder.OpenComponent<Icon>(125);
        builder.AddComponentParameter(126, "Name", "layout-grid");
        builder.AddComponentParameter(127, "Size", 18);
        builder.CloseComponent();
        builder.OpenElement(128, "span");
        builder.AddAttribute(129, "class", "view-toggle__text");
        builder.AddContent(130, L["List_Detailed"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // role="status" lets assistive technology announce the result note. Zero matches gives
        // List_NoResults; otherwise List_Found gets the matched and total counts, for example 2
        // and 7.
        if (Searching)
        {
            builder.OpenElement(131, "p");
            builder.AddAttribute(132, "class", "list-note");
            builder.AddAttribute(133, "role", "status");
            builder.AddContent(134, (shown.Count == 0 ? L["List_NoResults"] : L["List_Found", shown.Count, entries.Count]).Value);
            builder.CloseElement();
        }

        // Compact mode renders rows and returns before the card grid is built.
        if (Preferences.CompactList)
        {
            builder.OpenElement(135, "ul");
            builder.AddAttribute(136, "class", "event-rows");
            foreach (var entry in shown)
            {
                builder.OpenElement(137, "li");
                // Keying each row by event id lets the diff keep rows matched to their events when
                // the filter or sort reorders them.
                builder.SetKey(entry.Event.Id);
                builder.OpenComponent<EventRow>(138);
                builder.AddComponentParameter(139, "Entry", entry);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "event-list");
        foreach (var entry in shown)
        {
            builder.OpenComponent<EventCard>(142);
            builder.AddComponentParameter(143, "Event", entry.Event);
            builder.AddComponentParameter(144, "Next", entry.Next);
            // Cards are keyed by event id for the same reason as the compact rows.
            builder.SetKey(entry.Event.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    protected override Task OnInitializedAsync() => LoadAsync();

    async Task LoadAsync()
    {
        // Clearing the flag first means a retry leaves the error view before the reload's outcome
        // is known.
        failed = false;
        try
        {
            // Preferences load first because Arrange reads ListSort and the render reads
            // CompactList and TimeZone.
            await Preferences.LoadAsync();
            // One instant is captured so every entry is computed against the same moment.
            var now = Ticks.Now;
            var events = await Store.GetEventsAsync();
            entries = events.Select(e => EventListEntry.Create(e, now)).ToList();
            // Only entries with an UpcomingAt are candidates, and the one with the earliest time
            // wins.
            spotlight = entries.Where(e => e.UpcomingAt is not null).MinBy(e => e.UpcomingAt);
            // Runs only after entries and spotlight are set, because Arrange reads entries.
            Arrange();
        }
        catch (Exception e) when (e is ApiException or HttpRequestException)
        {
            // Exceptions of any other type are not caught here and propagate out of LoadAsync.
            failed = true;
        }
    }

    /// Everything the wall shows, in the order it is set to show it.
    void Arrange() => shown = entries is null
        ? Array.Empty<EventListEntry>()
        : EventList.Arrange(entries, Preferences.ListSort, ShowSearch ? query : null,
            System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Keeps the current compact setting and stores the new sort, or EventList.SortNext when the
    /// event carries no value.
    /// </summary>
    async Task SortChangedAsync(ChangeEventArgs e)
    {
        await Preferences.SaveListAsync(Preferences.CompactList, e.Value?.ToString() ?? EventList.SortNext);
        // Arrange reads Preferences.ListSort, so it runs after the save to re-sort the cached
        // shown list.
        Arrange();
    }

    /// The mode is per person, not on the event — it is how *they* look at
    /// the wall, so it changes here rather than in edit.
    Task SetCompactAsync(bool compact) =>
        Preferences.SaveListAsync(compact, Preferences.ListSort);
}
