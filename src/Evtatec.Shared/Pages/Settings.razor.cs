/*
 * Renders the settings page by hand as a render tree over a set of editable fields, and shows an
 * error or loading view until those fields are filled. LoadAsync fills them from the installation
 * id, the profile store, the stored time zone preference and the error-report state. It runs on
 * initialization and again from the error view's retry. On submit, SaveAsync sends the edited
 * profile first. Only after the server accepts it does SaveAsync store the error-report switch and
 * the local preferences, reloading the page when Preferences.SaveAsync returns true. Server
 * validation errors stay in a field-keyed dictionary that the time zone field's error component
 * reads.
 */
using Evtatec.Shared.Components;
using Evtatec.Shared.Diagnostics;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Evtatec.Core.Contracts;
using Evtatec.Core.Validation;
using Profile = Evtatec.Core.Contracts.ProfileResponse;

namespace Evtatec.Shared.Pages;

/// <summary>
/// The single settings hub: appearance, language, time zone, notifications, diagnostics
/// and the extra section that fits the app's mode.
/// </summary>
[Route("/settings")]
public class Settings : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ErrorReporter Errors { get; set; } = null!;
    [Inject] private AppPreferences Preferences { get; set; } = null!;
    [Inject] private AppMode Mode { get; set; } = null!;
    [Inject] private IProfileStore Profiles { get; set; } = null!;

    /// <summary>
    /// Stays null until LoadAsync gets a profile; while null and not failed, the page shows only
    /// the loading view. SaveAsync replaces it with the profile the server returns.
    /// </summary>
    private Profile? profile;

    // Editable copy of the profile, kept apart so that nothing changes before Save.
    private string language = "system";
    private string theme = "system";
    private bool automaticZone = true;
    private string? zoneId;
    private bool showEventName = true;
    private bool sendErrorReports = true;

    /// <summary>
    /// Read during load; the diagnostics section prints it only when it is not null.
    /// </summary>
    private string? installationId;

    /// <summary>
    /// Validation messages from the last failed save, keyed by field name. Each load and each save
    /// starts with a fresh empty dictionary so old messages disappear.
    /// </summary>
    private IReadOnlyDictionary<string, string[]> errors = new Dictionary<string, string[]>();
    /// <summary>
    /// True while the profile update request is in flight; it disables the submit button and is
    /// cleared in SaveAsync's finally block.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Set by LoadAsync when any loading step throws; BuildRenderTree then stops after the header
    /// with an error view.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Null hides the status span beside the Save button.
    /// </summary>
    private string? saveMessage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer's diff can match frames between
        // renders; conditional blocks keep their own numbers.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(0, L["Nav_Settings"]);
            title.AddMarkupContent(1, " · Evtatec");
        }));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-header");
        builder.OpenElement(4, "h1");
        builder.AddAttribute(5, "class", "page-title");
        builder.AddContent(6, L["Nav_Settings"]);
        builder.CloseElement();
        builder.CloseElement();

        // Checked before the profile test, so a failed load shows the error view even though the
        // profile is still null. Its retry callback reruns LoadAsync.
        if (failed)
        {
            builder.OpenComponent<StateViews>(7);
            builder.AddComponentParameter(8, "Kind", "error");
            builder.AddComponentParameter(9, "OnRetry", EventCallback.Factory.Create(this, LoadAsync));
            builder.CloseComponent();
            return;
        }

        if (profile is null)
        {
            builder.OpenComponent<StateViews>(10);
            builder.AddComponentParameter(11, "Kind", "loading");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(12, "form");
        builder.AddAttribute(13, "class", "settings");
        builder.AddAttribute(14, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));

        // Appearance: theme, language and time zone.
        builder.OpenElement(15, "section");
        builder.AddAttribute(16, "class", "section");
        builder.AddAttribute(17, "aria-labelledby", "appearance-title");
        AddSectionTitle(builder, 18, "appearance-title", L["Settings_Appearance"]);
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "card section-card settings-grid");
        // Each option's label text comes from the prefix plus the option value, so for an option v
        // the key is "Theme_" + v; the click handler writes the value back into the matching
        // field.
        AddOptionGroup(builder, 21, L["Settings_Theme"], "theme", ProfileRules.Themes, theme, option => theme = option, "Theme_");
        AddOptionGroup(builder, 22, L["Settings_Language"], "language", ProfileRules.Languages, language, option => language = option, "Language_");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "field");
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "field-label");
        builder.AddContent(27, L["Settings_TimeZone"]);
        builder.CloseElement();
        // The switch label gets the device's time zone id as a format argument, so the user sees
        // which zone automatic mode would use.
        AddSwitch(builder, 28, automaticZone, value => automaticZone = value, "timezone-hint",
            L["Settings_TimeZoneAuto", AppPreferences.DeviceTimeZone.Id]);
        // The picker and its field error render only in manual mode; SaveAsync switches to manual
        // when the server rejects the zone, which brings this error into view.
        if (!automaticZone)
        {
            builder.OpenElement(29, "label");
            builder.AddAttribute(30, "class", "visually-hidden");
            builder.AddAttribute(31, "for", "settings-timezone");
            builder.AddContent(32, L["Settings_TimeZoneManual"]);
            builder.CloseElement();
            builder.OpenComponent<TimeZonePicker>(33);
            builder.AddComponentParameter(34, "Id", "settings-timezone");
            builder.AddComponentParameter(35, "Value", zoneId);
            builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => zoneId = value));
            builder.CloseComponent();
            builder.OpenComponent<FieldError>(37);
            builder.AddComponentParameter(38, "Field", "TimeZoneId");
            builder.AddComponentParameter(39, "Errors", errors);
            builder.CloseComponent();
        }
        builder.OpenElement(40, "p");
        builder.AddAttribute(41, "id", "timezone-hint");
        builder.AddAttribute(42, "class", "field-hint");
        builder.AddContent(43, L["Settings_TimeZoneHint"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Notifications.
        builder.OpenElement(44, "section");
        builder.AddAttribute(45, "class", "section");
        builder.AddAttribute(46, "aria-labelledby", "notifications-title");
        AddSectionTitle(builder, 47, "notifications-title", L["Settings_Notifications"]);
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "card section-card settings-grid");
        builder.OpenComponent<PushSetup>(50);
        builder.AddComponentParameter(51, "ShowTest", true);
        builder.CloseComponent();
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "field");
        AddSwitch(builder, 54, showEventName, value => showEventName = value, "event-name-hint", L["Settings_ShowEventName"]);
        builder.OpenElement(55, "p");
        builder.AddAttribute(56, "id", "event-name-hint");
        builder.AddAttribute(57, "class", "field-hint");
        // The hint wording depends on whether the app runs with an account or on the device alone.
        builder.AddContent(58, Mode.UsesAccount ? L["Settings_ShowEventNameHint"] : L["Settings_ShowEventNameHintDevice"]);
        builder.CloseElement();
        builder.CloseElement();
        if (Mode.UsesAccount)
        {
            builder.OpenComponent<ServerDevices>(59);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(60, "p");
            builder.AddAttribute(61, "class", "field-hint");
            builder.AddContent(62, L["Settings_DeviceNotificationsHint"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Diagnostics.
        builder.OpenElement(63, "section");
        builder.AddAttribute(64, "class", "section");
        builder.AddAttribute(65, "aria-labelledby", "diagnostics-title");
        AddSectionTitle(builder, 66, "diagnostics-title", L["Settings_Diagnostics"]);
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "card section-card settings-grid");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "field");
        AddSwitch(builder, 71, sendErrorReports, value => sendErrorReports = value, "error-reports-hint", L["Settings_ErrorReports"]);
        builder.OpenElement(72, "p");
        builder.AddAttribute(73, "id", "error-reports-hint");
        builder.AddAttribute(74, "class", "field-hint");
        builder.AddContent(75, L["Settings_ErrorReportsHint"]);
        builder.CloseElement();
        if (installationId is not null)
        {
            builder.OpenElement(76, "p");
            builder.AddAttribute(77, "class", "field-hint");
            builder.AddContent(78, L["Settings_DiagnosticsId", installationId]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "settings-actions");
        builder.OpenElement(81, "button");
        builder.AddAttribute(82, "type", "submit");
        builder.AddAttribute(83, "class", "btn btn-primary");
        // Blocks a second submit while UpdateProfileAsync is still pending.
        builder.AddAttribute(84, "disabled", saving);
        builder.AddContent(85, L["Settings_Save"]);
        builder.CloseElement();
        if (saveMessage is not null)
        {
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "field-hint");
            builder.AddAttribute(88, "role", "status");
            builder.AddContent(89, saveMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Placed after the form, so these sections are not part of the submitted settings.
        if (Mode.UsesAccount)
        {
            builder.OpenComponent<AccountSection>(90);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<DeviceDataSection>(91);
            builder.CloseComponent();
        }

        builder.OpenComponent<AppFooter>(92);
        builder.CloseComponent();
    }

    /// <summary>
    /// OpenRegion gives the helper its own sequence space, so its local numbers 0 to 3 do not clash
    /// with the caller's numbers.
    /// </summary>
    private static void AddSectionTitle(RenderTreeBuilder builder, int sequence, string id, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h2");
        builder.AddAttribute(1, "id", id);
        builder.AddAttribute(2, "class", "section-label");
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddOptionGroup(RenderTreeBuilder builder, int sequence, string legend, string name,
        IEnumerable<string> options, string selected, Action<string> select, string textKeyPrefix)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "field");
        builder.OpenElement(2, "legend");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddContent(4, legend);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "segmented");
        // Every option reuses sequence numbers 7 to 16, so the renderer matches option frames by
        // position within the region.
        foreach (var option in options)
        {
            builder.OpenElement(7, "label");
            // Gives "segmented__option is-selected" for the current choice and "segmented__option
            // " otherwise.
            builder.AddAttribute(8, "class", "segmented__option " + (selected == option ? "is-selected" : null));
            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "type", "radio");
            builder.AddAttribute(11, "name", name);
            builder.AddAttribute(12, "value", option);
            builder.AddAttribute(13, "checked", selected == option);
            // The foreach variable is fresh in each pass, so each radio button's handler passes
            // its own option value to select. Creating the callback with this re-renders the page
            // after the change.
            builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => select(option)));
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");
            builder.AddContent(16, L[textKeyPrefix + option]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddSwitch(RenderTreeBuilder builder, int sequence, bool value, Action<bool> changed,
        string describedBy, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "switch");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "role", "switch");
        builder.AddAttribute(5, "aria-describedby", describedBy);
        // The formatted value, the binder and SetUpdatesAttributeName together form the usual
        // two-way checkbox binding. CreateBinder turns the change event into a bool for the
        // callback, falling back on the current value.
        builder.AddAttribute(6, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, changed, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n<span class=\"switch__track\" aria-hidden=\"true\"></span>\n");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "switch__text");
        builder.AddContent(11, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Initialization and the error view's retry share the same loading path.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // Clearing the flag first means that, on retry, the page shows the loading view instead of
        // the error view while the requests run.
        failed = false;
        try
        {
            errors = new Dictionary<string, string[]>();
            // Steps run in order and any exception jumps to the catch. Fields assigned before the
            // failing step keep their new values.
            installationId = await Errors.GetInstallationIdAsync();
            profile = await Profiles.GetProfileAsync();
            language = profile.Language;
            theme = profile.Theme;
            // The stored setting is either the Automatic marker or a zone id; in manual mode
            // zoneId takes that stored id.
            automaticZone = Preferences.TimeZoneSetting == AppPreferences.Automatic;
            zoneId = automaticZone ? null : Preferences.TimeZoneSetting;
            showEventName = profile.ShowEventNameInPush;
            sendErrorReports = await Errors.IsEnabledAsync();
        }
        catch
        {
            failed = true;
        }
    }

    private async Task SaveAsync()
    {
        saveMessage = null;
        // Cleared before the request so the form shows no stale message or error while saving.
        errors = new Dictionary<string, string[]>();

        // Automatic mode sends the device zone id; manual mode with nothing picked sends an empty
        // string and leaves validation to the server.
        var zone = automaticZone ? AppPreferences.DeviceTimeZone.Id : zoneId ?? string.Empty;
        saving = true;
        try
        {
            profile = await Profiles.UpdateProfileAsync(new ProfileRequest(zone, language, theme, showEventName));
        }
        catch (ApiException ex)
        {
            // When the server flags TimeZoneId with the unknown-zone code, the form switches to
            // manual so the picker and its error become visible. The device zone id becomes an
            // editable choice.
            if (ex.Errors.TryGetValue("TimeZoneId", out var codes) && codes.Contains(ValidationCodes.UnknownTimeZone))
            {
                automaticZone = false;
                StateHasChanged();
            }

            // The server's field errors replace the local dictionary; FieldError reads it under
            // the "TimeZoneId" key.
            errors = ex.Errors;
            saveMessage = L["Settings_SaveFailed"];
            // The finally block still clears saving. The error-report switch and local preferences
            // are not stored after a rejected save.
            return;
        }
        finally
        {
            saving = false;
        }

        // Reached only after the profile update succeeded, and stored whatever
        // Preferences.SaveAsync returns next.
        await Errors.SetEnabledAsync(sendErrorReports);
        // The zone is stored as the Automatic marker or the chosen id, the same form LoadAsync
        // reads back. A true result applies the culture and reloads the whole page with forceLoad.
        if (await Preferences.SaveAsync(language, theme, automaticZone ? AppPreferences.Automatic : zone))
        {
            // The UI comes back in the new language.
            AppPreferences.ApplyCulture(language);
            Navigation.NavigateTo(Navigation.Uri, forceLoad: true);
        }

        // Also set on the reload path. Without a reload, this message shows in the status span.
        saveMessage = L["Settings_Saved"];
    }
}
