/*
 * Blazor page that creates an event or edits one, building its markup by hand in a render tree.
 * OnParametersSetAsync either clears the form and fills in the preferred time zone, or loads the
 * stored event through the store. Typing goes into private fields. A change of date-time or zone
 * calls Recheck, which asks EventTime.Check whether that wall-clock time is skipped or ambiguous
 * in the zone. The form then shows either a suggested replacement time or a choice between two
 * offsets. SaveAsync validates locally, then creates or updates through the store and maps API
 * failures to field errors or a page message.
 */
using Microsoft.Extensions.Localization;
using Evtatec.Core.Contracts;
using Evtatec.Core.Events;
using Evtatec.Core.Time;
using Evtatec.Core.Validation;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NodaTime;
using System.Globalization;
using System.Net;
using Evtatec.Shared.Components;


namespace Evtatec.Shared.Pages;

/// <summary>Create (no id) or edit (id) an event; default timezone = the user's ("at my place").</summary>
[Route("/event/new")]
[Route("/event/{Id:guid}/edit")]
public partial class EventForm : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private AppPreferences Preferences { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IEventStore Store { get; set; } = default!;

    /// <summary>
    /// Null on the "/event/new" route and set on the edit route; IsEdit, the load path and the
    /// create-versus-update choice in SaveAsync all branch on it.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }

    private bool IsEdit => Id is not null;

    // Form fields
    private string iconKey = IconCatalog.Default;
    private string? name;
    private string? description;
    private DateTime? moment; // local wall-clock from datetime-local
    private string? timeZoneId;
    /// <summary>
    /// Offset the user chose for an ambiguous time; null until a radio is clicked or an edited
    /// event is loaded, and sent as is in the request.
    /// </summary>
    private Offset? preferredOffset;

    /// <summary>
    /// Field name to error codes; the keys match the FieldError "Field" values and the "X-error"
    /// ids. It is always replaced as a whole and never changed in place.
    /// </summary>
    private IReadOnlyDictionary<string, string[]> errors = new Dictionary<string, string[]>();
    /// <summary>
    /// Set only by a successful edit load. While editing, null means loading is still in progress,
    /// and OnParametersSetAsync treats non-null on the new route as reuse after an edit.
    /// </summary>
    private ulong? version;
    /// <summary>
    /// Result of the last Recheck; null whenever the moment is empty or the zone id does not
    /// resolve, which hides both notices.
    /// </summary>
    private LocalTimeCheck? check;
    private string? message;
    private bool saving;
    private bool loadFailed;

    /// <summary>
    /// The sequence numbers are fixed literals per source position because Blazor's diffing matches
    /// frames by them; new markup needs new unique constants, never computed values.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, (IsEdit ? L["Form_EditTitle"] : L["Form_NewTitle"]).Value);
            title.AddMarkupContent(3, " · Evtatec");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "form-page");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "page-toolbar");
        builder.OpenElement(9, "a");
        builder.AddAttribute(10, "class", "btn btn-tertiary link-back");
        // An empty href resolves to the base URI (the events list), while in edit mode the link
        // returns to that event's detail page.
        builder.AddAttribute(11, "href", IsEdit ? $"event/{Id}" : "");
        builder.OpenComponent<Icon>(12);
        builder.AddComponentParameter(13, "Name", "arrow-left");
        builder.AddComponentParameter(14, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(15, (IsEdit ? L["Detail_Back"] : L["Form_BackToEvents"]).Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n\r\n    ");

        builder.OpenElement(17, "header");
        builder.AddAttribute(18, "class", "page-header");
        builder.OpenElement(19, "div");
        builder.OpenElement(20, "h1");
        builder.AddAttribute(21, "class", "page-title");
        builder.AddContent(22, (IsEdit ? L["Form_EditTitle"] : L["Form_NewTitle"]).Value);
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n            ");
        builder.OpenElement(24, "p");
        builder.AddAttribute(25, "class", "page-subtitle");
        builder.AddContent(26, L["Form_Subtitle"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Order matters: a failed load wins, then an edit whose version is still null shows the
        // loading view, and only then is the form built.
        if (loadFailed)
        {
            builder.OpenComponent<StateViews>(27);
            builder.AddComponentParameter(28, "Kind", "error");
            builder.AddComponentParameter(29, "Message", L["Event_NotFound"].Value);
            builder.CloseComponent();
        }
        else if (IsEdit && version is null)
        {
            builder.OpenComponent<StateViews>(30);
            builder.AddComponentParameter(31, "Kind", "loading");
            builder.CloseComponent();
        }
        else
        {
            BuildForm(builder);
        }

        builder.CloseElement();
    }

    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(32, "form");
        builder.AddAttribute(33, "class", "card form-card form");
        builder.AddAttribute(34, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));
        // novalidate turns off browser validation so that errors come only from EventValidator and
        // the API through FieldError.
        builder.AddAttribute(35, "novalidate");

        // Icon
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "field");
        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "id", "icon-label");
        builder.AddAttribute(40, "class", "field-label");
        builder.AddContent(41, L["Form_Icon"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n                ");
        builder.OpenComponent<IconPicker>(43);
        builder.AddComponentParameter(44, "LabelId", "icon-label");
        builder.AddComponentParameter(45, "Value", iconKey);
        builder.AddComponentParameter(46, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => { iconKey = value; }));
        builder.CloseComponent();
        builder.AddMarkupContent(47, "\r\n                ");
        builder.OpenComponent<FieldError>(48);
        builder.AddComponentParameter(49, "Field", "IconKey");
        builder.AddComponentParameter(50, "Errors", errors);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n\r\n            ");

        // Name
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "field");
        builder.OpenElement(54, "label");
        builder.AddAttribute(55, "class", "field-label");
        builder.AddAttribute(56, "for", "name");
        builder.AddContent(57, L["Form_Name"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n                ");
        builder.OpenElement(59, "input");
        builder.AddAttribute(60, "id", "name");
        builder.AddAttribute(61, "class", "input");
        // The length limits come from EventRules, the same rules EventValidator checks, so the
        // browser stops input at the point the validator would reject it.
        builder.AddAttribute(62, "maxlength", EventRules.NameMaxLength);
        builder.AddAttribute(63, "placeholder", L["Form_NamePlaceholder"].Value);
        // Invalid yields "true" or null, and a null value makes Blazor leave the attribute out
        // entirely.
        builder.AddAttribute(64, "aria-invalid", Invalid("Name"));
        builder.AddAttribute(65, "aria-describedby", "Name-error");
        builder.AddAttribute(66, "value", BindConverter.FormatValue(name));
        // CreateBinder gives two-way binding on change rather than per keystroke, and
        // SetUpdatesAttributeName tells the renderer that the element itself updates "value".
        builder.AddAttribute(67, "onchange",
            EventCallback.Factory.CreateBinder(this, (string? value) => { name = value; }, name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\r\n                ");
        builder.OpenComponent<FieldError>(69);
        builder.AddComponentParameter(70, "Field", "Name");
        builder.AddComponentParameter(71, "Errors", errors);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(72, "\r\n\r\n            ");

        // Description
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "field");
        builder.OpenElement(75, "label");
        builder.AddAttribute(76, "class", "field-label");
        builder.AddAttribute(77, "for", "description");
        builder.AddContent(78, L["Form_Description"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n                ");
        builder.OpenElement(80, "textarea");
        builder.AddAttribute(81, "id", "description");
        builder.AddAttribute(82, "class", "input");
        builder.AddAttribute(83, "rows", "3");
        builder.AddAttribute(84, "maxlength", EventRules.DescriptionMaxLength);
        builder.AddAttribute(85, "placeholder", L["Form_DescriptionPlaceholder"].Value);
        builder.AddAttribute(86, "aria-invalid", Invalid("Description"));
        builder.AddAttribute(87, "aria-describedby", "Description-error");
        builder.AddAttribute(88, "value", BindConverter.FormatValue(description));
        builder.AddAttribute(89, "onchange",
            EventCallback.Factory.CreateBinder(this, (string? value) => { description = value; }, description));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(90, "\r\n                ");
        builder.OpenComponent<FieldError>(91);
        builder.AddComponentParameter(92, "Field", "Description");
        builder.AddComponentParameter(93, "Errors", errors);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n\r\n            ");

        // Date and time
        const string momentFormat = "yyyy-MM-ddTHH:mm:ss";
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "field");
        builder.OpenElement(97, "label");
        builder.AddAttribute(98, "class", "field-label");
        builder.AddAttribute(99, "for", "moment");
        builder.AddContent(100, L["Form_DateTime"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(101, "\r\n                ");
        builder.OpenElement(102, "input");
        builder.AddAttribute(103, "id", "moment");
        builder.AddAttribute(104, "class", "input");
        builder.AddAttribute(105, "type", "datetime-local");
        // The min and max only limit the browser picker; the validator and the API still judge the
        // value.
        builder.AddAttribute(106, "min", "1900-01-01T00:00");
        builder.AddAttribute(107, "max", "2200-12-31T23:59");
        builder.AddAttribute(108, "aria-invalid", Invalid("LocalDateTime"));
        builder.AddAttribute(109, "aria-describedby", "LocalDateTime-error");
        builder.AddAttribute(110, "value", BindConverter.FormatValue(moment, momentFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(111, "onchange",
            EventCallback.Factory.CreateBinder(this, (DateTime? value) =>
            {
                moment = value;
                // Rechecking on every change keeps the skipped or ambiguous notice in step with
                // the new time before any save.
                Recheck();
                return Task.CompletedTask;
            }, moment, momentFormat, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(112, "\r\n                ");
        builder.OpenComponent<FieldError>(113);
        builder.AddComponentParameter(114, "Field", "LocalDateTime");
        builder.AddComponentParameter(115, "Errors", errors);
        builder.CloseComponent();

        // Matches only a skipped time that comes with a suggestion and captures that suggestion
        // for the button below.
        if (check is { Status: LocalTimeStatus.Skipped, SuggestedLocal: { } suggested })
        {
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "notice notice--warning");
            builder.AddAttribute(118, "role", "status");
            builder.OpenComponent<Icon>(119);
            builder.AddComponentParameter(120, "Name", "alert");
            builder.AddComponentParameter(121, "Size", 18);
            builder.CloseComponent();
            builder.AddMarkupContent(122, "\r\n                        ");
            builder.OpenElement(123, "div");
            builder.OpenElement(124, "p");
            // Shows the time as typed (LocalTimeOf) together with the zone id, so the user sees
            // which wall-clock time does not exist.
            builder.AddContent(125, L["Form_Skipped", Display.Time(LocalTimeOf(moment)), timeZoneId ?? string.Empty].Value);
            builder.CloseElement();
            builder.AddMarkupContent(126, "\r\n                            ");
            builder.OpenElement(127, "button");
            // type="button" keeps this click from submitting the form.
            builder.AddAttribute(128, "type", "button");
            builder.AddAttribute(129, "class", "btn btn-secondary btn-small");
            // UseSuggested swaps in the suggested time and rechecks, which drops the warning once
            // the new time is valid.
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseSuggested(suggested)));
            builder.AddContent(131, L["Form_UseSuggested", Display.Time(suggested.TimeOfDay)].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (check is { Status: LocalTimeStatus.Ambiguous } ambiguous)
        {
            // An Ambiguous result is taken to carry both Earlier and Later, hence the
            // null-forgiving reads.
            Offset earlierOffset = ambiguous.Earlier!.Value.Offset;
            Offset laterOffset = ambiguous.Later!.Value.Offset;

            builder.OpenElement(132, "fieldset");
            builder.AddAttribute(133, "class", "notice notice--info");
            builder.OpenElement(134, "legend");
            builder.AddContent(135, L["Form_Ambiguous", Display.Time(LocalTimeOf(moment)), timeZoneId ?? string.Empty].Value);
            builder.CloseElement();
            builder.AddMarkupContent(136, "\r\n                        ");

            builder.OpenElement(137, "label");
            builder.AddAttribute(138, "class", "choice");
            builder.OpenElement(139, "input");
            builder.AddAttribute(140, "type", "radio");
            builder.AddAttribute(141, "name", "occurrence");
            // Checked whenever the preferred offset is not the later one, including null, so the
            // earlier occurrence appears selected by default even though preferredOffset stays
            // null until clicked.
            builder.AddAttribute(142, "checked", preferredOffset != laterOffset);
            builder.AddAttribute(143, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
            {
                // Reads check at click time rather than the captured local, so the chosen offset
                // comes from the latest Recheck result.
                preferredOffset = check!.Earlier!.Value.Offset;
            }));
            builder.CloseElement();
            builder.AddMarkupContent(144, "\r\n                            ");
            builder.AddContent(145, L["Form_AmbiguousFirst", Display.UtcOffset(earlierOffset)].Value);
            builder.CloseElement();
            builder.AddMarkupContent(146, "\r\n                        ");

            builder.OpenElement(147, "label");
            builder.AddAttribute(148, "class", "choice");
            builder.OpenElement(149, "input");
            builder.AddAttribute(150, "type", "radio");
            builder.AddAttribute(151, "name", "occurrence");
            builder.AddAttribute(152, "checked", preferredOffset == laterOffset);
            builder.AddAttribute(153, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
            {
                preferredOffset = check!.Later!.Value.Offset;
            }));
            builder.CloseElement();
            builder.AddMarkupContent(154, "\r\n                            ");
            builder.AddContent(155, L["Form_AmbiguousSecond", Display.UtcOffset(laterOffset)].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the date-time field div, which is why both notices render inside that field.
        builder.CloseElement();
        builder.AddMarkupContent(156, "\r\n\r\n            ");

        // Time zone
        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "field");
        builder.OpenElement(159, "label");
        builder.AddAttribute(160, "class", "field-label");
        builder.AddAttribute(161, "for", "timezone");
        builder.AddContent(162, L["Form_TimeZone"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(163, "\r\n                ");
        builder.OpenComponent<TimeZonePicker>(164);
        builder.AddComponentParameter(165, "Id", "timezone");
        builder.AddComponentParameter(166, "Value", timeZoneId);
        // OnTimeZoneChanged stores the id and rechecks, since a moment that is fine in one zone
        // can be skipped or ambiguous in another.
        builder.AddComponentParameter(167, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTimeZoneChanged));
        builder.CloseComponent();
        builder.AddMarkupContent(168, "\r\n                ");
        builder.OpenComponent<FieldError>(169);
        builder.AddComponentParameter(170, "Field", "TimeZoneId");
        builder.AddComponentParameter(171, "Errors", errors);
        builder.CloseComponent();
        builder.CloseElement();

        // Holds errors that belong to no field (conflicts, network failures), set only by
        // SaveAsync.
        if (message is not null)
        {
            builder.OpenElement(172, "p");
            builder.AddAttribute(173, "class", "notice notice--danger");
            builder.AddAttribute(174, "role", "alert");
            builder.AddContent(175, message);
            builder.CloseElement();
        }

        builder.OpenElement(176, "button");
        builder.AddAttribute(177, "type", "submit");
        builder.AddAttribute(178, "class", "btn btn-primary btn-wide");
        // Disabled while a save request is in flight, so a second submit cannot start another one.
        builder.AddAttribute(179, "disabled", saving);
        builder.AddContent(180, (IsEdit ? L["Form_Save"] : L["Form_Create"]).Value);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs whenever parameters are set, including navigation between the two routes on the same
    /// component instance, so state from the previous route has to be handled here.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        loadFailed = false;
        if (Id is not { } id)
        {
            // A non-null version on the new route means the instance still holds an edited event,
            // so every field goes back to its initial value.
            if (version is not null)
            {
                // Reused after an edit: a new event starts from an empty form.
                iconKey = IconCatalog.Default;
                name = description = null;
                moment = null;
                timeZoneId = null;
                preferredOffset = null;
                version = null;
                check = null;
                errors = new Dictionary<string, string[]>();
                message = null;
            }

            await Preferences.LoadAsync();
            // ??= keeps a zone the user already picked and only fills an empty one from
            // preferences after LoadAsync has run.
            timeZoneId ??= Preferences.TimeZone.Id;
            return;
        }

        try
        {
            // Only ApiException and HttpRequestException turn into the not-found view; any other
            // exception propagates out of the lifecycle method.
            EventResponse ev = await Store.GetEventAsync(id);
            iconKey = ev.IconKey;
            name = ev.Name;
            description = ev.Description;
            // ToDateTimeUnspecified gives a DateTime with Kind Unspecified, so no machine-zone
            // conversion touches the wall-clock value.
            moment = ev.LocalDateTime.ToDateTimeUnspecified();
            timeZoneId = ev.TimeZoneId;
            // Restoring the stored offset keeps an earlier ambiguous choice selected when the
            // radios reappear after Recheck.
            preferredOffset = ev.Offset;
            version = ev.Version;
            Recheck();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            loadFailed = true;
        }
    }

    private string? Invalid(string field) => errors.ContainsKey(field) ? "true" : null;

    /// <summary>
    /// Used only for notice text; a null moment shows midnight.
    /// </summary>
    private static LocalTime LocalTimeOf(DateTime? value) => value is { } v
        ? LocalDateTime.FromDateTime(v).TimeOfDay
        : LocalTime.Midnight;

    private void OnTimeZoneChanged(string value)
    {
        timeZoneId = value;
        Recheck();
    }

    /// <summary>Surface skipped/ambiguous moments and offer the choice before confirming.</summary>
    private void Recheck()
    {
        // An unknown or missing zone id leaves zone null, and check then becomes null.
        DateTimeZone? zone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(timeZoneId ?? string.Empty);
        check = moment is { } m && zone is not null
            ? EventTime.Check(LocalDateTime.FromDateTime(m), zone)
            : null;
    }

    private void UseSuggested(LocalDateTime suggested)
    {
        moment = suggested.ToDateTimeUnspecified();
        Recheck();
    }

    private async Task SaveAsync()
    {
        message = null;
        // An empty moment stops the save with only this error, replacing earlier errors, and the
        // other fields are not checked in this pass.
        if (moment is null)
        {
            errors = new Dictionary<string, string[]> { ["LocalDateTime"] = [ValidationCodes.Required] };
            return;
        }

        LocalDateTime local = LocalDateTime.FromDateTime(moment.Value);
        // A null name becomes an empty string so the validator reports it instead of failing on
        // null. version stays null when creating and carries the loaded version when updating.
        var request = new EventRequest(
            name ?? string.Empty, description, iconKey, local, timeZoneId ?? string.Empty,
            preferredOffset, version);

        // Client-side pass for immediate feedback; the API is authoritative.
        IReadOnlyList<ValidationError> result = EventValidator.Validate(
            new EventInput(request.Name, request.Description, request.IconKey,
                request.LocalDateTime, request.TimeZoneId, request.PreferredOffset),
            DateTimeZoneProviders.Tzdb,
            out _);

        // Codes are grouped per field, so for example two Name errors become one entry "Name"
        // holding both codes, in the shape FieldError reads.
        errors = result
            .GroupBy(e => e.Field)
            .ToDictionary(g => g.Key, g => g.Select(e => e.Code).ToArray());

        if (errors.Count > 0)
        {
            return;
        }

        saving = true;
        try
        {
            // Id decides between update and create; both return the saved event whose Id builds
            // the next URL.
            EventResponse saved = Id is { } id
                ? await Store.UpdateEventAsync(id, request)
                : await Store.CreateEventAsync(request);
            // replace: true overwrites the form's history entry, so going back does not reopen the
            // form.
            Navigation.NavigateTo($"event/{saved.Id}", forceLoad: false, replace: true);
        }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.BadRequest)
        {
            // On 400 the server's field errors replace the local ones, since the API has the final
            // say.
            errors = ex.Errors;
        }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.Conflict)
        {
            // On 409 the error code "limit_reached" gets its own message, and every other conflict
            // shares Form_Conflict.
            message = ex.Code == "limit_reached" ? L["Form_LimitReached"] : L["Form_Conflict"];
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Any other API status, or a failed HTTP request, falls back to a generic message.
            message = L["Common_Error"];
        }
        finally
        {
            // Runs on every exit path, so the submit button becomes enabled again after errors
            // too.
            saving = false;
        }
    }
}
