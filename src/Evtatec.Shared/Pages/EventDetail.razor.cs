/*
 * Shows one stored event, fetched by the route's id, with its time and zone, its live counters,
 * its alerts and the actions to edit or delete it. OnParametersSetAsync loads the event from the
 * store each time parameters are set. BuildRenderTree then picks one of three states: an error
 * view when loading threw, a loading view while ev is null, or the full detail. Deleting takes two
 * steps: the delete button only sets confirmDelete, which opens ConfirmDialog, and only its
 * confirm runs DeleteAsync. The fields below are the state that rendering and these handlers
 * share.
 */
using Evtatec.Core.Contracts;
using Evtatec.Shared.Components;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Pages;

/// <summary>
/// One event: when it is, the live count since or until it, its alerts, and the ways to edit or delete it.
/// </summary>
[Route("/event/{Id:guid}")]
public class EventDetail : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IEventStore Store { get; set; } = default!;

    [Parameter] public Guid Id { get; set; }

    /// <summary>
    /// Null until the first load completes, which renders the loading view.
    /// </summary>
    private EventResponse? ev;
    /// <summary>
    /// Set when the store threw an ApiException or HttpRequestException; cleared again at the start
    /// of every load.
    /// </summary>
    private bool loadFailed;
    /// <summary>
    /// Passed to the dialog as IsOpen; the delete button sets it, and cancel or the end of
    /// DeleteAsync clears it.
    /// </summary>
    private bool confirmDelete;
    /// <summary>
    /// True only while DeleteAsync awaits the store; passed to the dialog as Busy.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Error text shown above the counters; only a failed delete sets it.
    /// </summary>
    private string? message;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The tab title is the event name plus the app suffix; before the event loads, the name
        // part is empty.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, ev?.Name);
            title.AddMarkupContent(3, " · Evtatec");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-toolbar");
        builder.OpenElement(6, "a");
        builder.AddAttribute(7, "class", "btn btn-tertiary link-back");
        // An empty href resolves against the page's base address.
        builder.AddAttribute(8, "href", "");
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", "arrow-left");
        builder.AddComponentParameter(11, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(12, L["Form_BackToEvents"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // The error view wins over the loading view, and returning here leaves out the header, the
        // counters and the dialog.
        if (loadFailed)
        {
            builder.OpenComponent<StateViews>(13);
            builder.AddComponentParameter(14, "Kind", "error");
            builder.AddComponentParameter(15, "Message", L["Event_NotFound"].Value);
            builder.CloseComponent();
            return;
        }

        if (ev is null)
        {
            builder.OpenComponent<StateViews>(16);
            builder.AddComponentParameter(17, "Kind", "loading");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(18, "header");
        builder.AddAttribute(19, "class", "page-header detail__header");
        builder.OpenComponent<EventIcon>(20);
        builder.AddComponentParameter(21, "IconKey", ev.IconKey);
        builder.AddComponentParameter(22, "Size", "lg");
        builder.CloseComponent();
        builder.OpenElement(23, "div");
        builder.OpenElement(24, "h1");
        builder.AddAttribute(25, "class", "page-title");
        builder.AddContent(26, ev.Name);
        builder.CloseElement();
        if (ev.Description is not null)
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "page-subtitle");
            builder.AddContent(29, ev.Description);
            builder.CloseElement();
        }
        builder.OpenElement(30, "p");
        builder.AddAttribute(31, "class", "event-meta");
        // The local date-time and zone id are shown as they were entered, not as the converted
        // instant.
        builder.AddContent(32, Display.Moment(ev.LocalDateTime));
        builder.AddMarkupContent(33, " <span class=\"event-meta__separator\" aria-hidden=\"true\">·</span> ");
        builder.AddContent(34, ev.TimeZoneId);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "button-row");
        builder.OpenElement(37, "a");
        builder.AddAttribute(38, "class", "btn btn-secondary");
        // A relative link, so it resolves against the base address, like the back link.
        builder.AddAttribute(39, "href", $"event/{ev.Id}/edit");
        builder.OpenComponent<Icon>(40);
        builder.AddComponentParameter(41, "Name", "pencil");
        builder.AddComponentParameter(42, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(43, L["Detail_Edit"].Value);
        builder.CloseElement();
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "class", "btn btn-tertiary btn--danger");
        // Only opens the confirmation; nothing is deleted until the dialog's OnConfirm runs.
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmDelete = true; }));
        builder.OpenComponent<Icon>(48);
        builder.AddComponentParameter(49, "Name", "trash");
        builder.AddComponentParameter(50, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(51, L["Detail_Delete"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (ev.NeedsReview)
        {
            // A time-zone update moved the offset this event was saved with.
            builder.OpenElement(52, "p");
            builder.AddAttribute(53, "class", "notice notice--warning");
            builder.AddAttribute(54, "role", "status");
            builder.AddContent(55, L["Detail_NeedsReview"].Value);
            builder.AddContent(56, " ");
            builder.OpenElement(57, "a");
            builder.AddAttribute(58, "href", $"event/{ev.Id}/edit");
            builder.AddContent(59, L["Detail_Review"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (message is not null)
        {
            builder.OpenElement(60, "p");
            builder.AddAttribute(61, "class", "field-error");
            builder.AddAttribute(62, "role", "alert");
            builder.AddContent(63, message);
            builder.CloseElement();
        }

        builder.OpenElement(64, "section");
        builder.AddAttribute(65, "class", "card detail__counters");
        builder.OpenComponent<ElapsedCounters>(66);
        builder.AddComponentParameter(67, "Event", ev);
        builder.AddComponentParameter(68, "Large", true);
        builder.AddComponentParameter(69, "ShowBreakdown", true);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<JubileeAlertsSection>(70);
        builder.AddComponentParameter(71, "Event", ev);
        builder.CloseComponent();

        // The dialog is added on every render of a loaded event, so it always receives the current
        // confirmDelete and busy values.
        builder.OpenComponent<ConfirmDialog>(72);
        builder.AddComponentParameter(73, "IsOpen", confirmDelete);
        builder.AddComponentParameter(74, "Busy", busy);
        builder.AddComponentParameter(75, "Title", L["Detail_DeleteTitle"].Value);
        // The event name is passed as a format argument to the localized text.
        builder.AddComponentParameter(76, "Text", L["Detail_DeleteText", ev.Name].Value);
        builder.AddComponentParameter(77, "ConfirmLabel", L["Detail_Delete"].Value);
        builder.AddComponentParameter(78, "CancelLabel", L["Common_Cancel"].Value);
        builder.AddComponentParameter(79, "OnConfirm", EventCallback.Factory.Create(this, DeleteAsync));
        builder.AddComponentParameter(80, "OnCancel", EventCallback.Factory.Create(this, () => { confirmDelete = false; }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Reset before the attempt so that a later successful load replaces an earlier error view.
        loadFailed = false;
        try
        {
            // Only ApiException and HttpRequestException are caught here; any other exception from
            // the store propagates.
            ev = await Store.GetEventAsync(Id);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            loadFailed = true;
        }
    }

    private async Task DeleteAsync()
    {
        busy = true;
        try
        {
            await Store.DeleteEventAsync(Id);
            // Runs only after the delete returned, and leaves for the base address.
            Navigation.NavigateTo("");
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            message = L["Common_Error"];
        }
        finally
        {
            // Runs on success and on failure alike, so a failed delete closes the dialog and
            // leaves only the error message.
            busy = false;
            confirmDelete = false;
        }
    }
}
