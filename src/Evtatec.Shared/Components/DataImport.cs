/*
 * Shows an import button and, once a JSON export has been read and parsed, a modal dialog that
 * asks whether to add the file's events or replace the existing ones, then sends them to the event
 * store. If an IFileOpener service is registered, the button asks it for the text; otherwise a
 * hidden InputFile inside a label reads the chosen file. Both paths end in OpenAsync, which parses
 * the text, loads preferences and sets file, and a non-null file makes the dialog render. Results
 * go to the parent through OnMessage, where null clears an earlier message, and busy disables the
 * controls while an async step runs.
 */
using Evtatec.Core;
using Evtatec.Core.Contracts;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Evtatec.Shared.Services.Device;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

public class DataImport : ComponentBase
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes, passed to OpenReadStream, which throws an IOException
    /// for a larger file.
    /// </summary>
    const long MaxSize = 10 * 1024 * 1024;

    /// <summary>
    /// Stays null when no IFileOpener is registered, and that selects the InputFile branch in
    /// BuildRenderTree.
    /// </summary>
    IFileOpener? opener;
    /// <summary>
    /// A non-null value means the dialog is open; Cancel and ImportAsync set it back to null.
    /// </summary>
    AccountExport? file;
    /// <summary>
    /// false means add and true means replace; OpenAsync resets it to false for each newly opened
    /// file.
    /// </summary>
    bool replace;
    bool busy;
    /// <summary>
    /// Used as the InputFile key and incremented after every selection, so the next render builds a
    /// new input element instead of reusing the old one.
    /// </summary>
    int inputKey;
    ElementReference firstOption;
    /// <summary>
    /// Set by OpenAsync, because the radio button referenced by firstOption exists only after the
    /// dialog has rendered, so the focus has to move in OnAfterRenderAsync.
    /// </summary>
    bool focusPending;

    [Inject] IStringLocalizer<AppStrings> L { get; set; } = null!;
    [Inject] AppPreferences Preferences { get; set; } = null!;
    [Inject] IEventStore Store { get; set; } = null!;
    [Inject] IServiceProvider Services { get; set; } = null!;

    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback<string> OnMessage { get; set; }

    /// <summary>
    /// Needs file to be non-null, so it is read only while the dialog renders. A file with 1 event
    /// uses the singular text, and one with 0 or 3 events uses the other text with the count.
    /// </summary>
    string Summary
    {
        get
        {
            var moment = Display.Moment(file!.ExportedAt.InZone(Preferences.TimeZone).LocalDateTime);
            return file.Events.Count == 1
                ? L["Import_Summary_One", moment]
                : L["Import_Summary_Other", moment, file.Events.Count];
        }
    }

    /// <summary>
    /// The sequence numbers are constants, and each branch uses its own range, so the diff stays
    /// stable as the branches and the dialog come and go.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (opener is not null)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "btn btn-secondary");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickAsync));
            builder.AddAttribute(4, "disabled", Disabled || busy);
            builder.OpenComponent<Icon>(5);
            builder.AddComponentParameter(6, "Name", "upload");
            builder.AddComponentParameter(7, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(8, L["Settings_Import"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(9, "label");
            // The label wraps the hidden InputFile, so a click on the styled label opens the
            // browser's file picker.
            builder.AddAttribute(10, "class", "btn btn-secondary file-button " + (Disabled || busy ? "is-disabled" : null));
            builder.OpenComponent<InputFile>(11);
            builder.AddComponentParameter(12, "class", "visually-hidden");
            builder.AddComponentParameter(13, "accept", ".json,application/json");
            builder.AddComponentParameter(14, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileChosenAsync));
            builder.AddComponentParameter(15, "disabled", Disabled || busy);
            builder.SetKey(inputKey);
            builder.CloseComponent();
            builder.AddMarkupContent(16, "\n");
            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Name", "upload");
            builder.AddComponentParameter(19, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(20, L["Settings_Import"].Value);
            builder.CloseElement();
        }

        // The dialog is rendered only after OpenAsync has parsed an export.
        if (file is null)
            return;

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "dialog-backdrop");
        // A click on the backdrop cancels, and the stop-propagation on the inner dialog keeps
        // clicks inside it from reaching this handler.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "dialog");
        builder.AddAttribute(26, "role", "dialog");
        builder.AddAttribute(27, "aria-modal", "true");
        builder.AddAttribute(28, "aria-labelledby", "import-title");
        builder.AddAttribute(29, "aria-describedby", "import-text");
        builder.AddEventStopPropagationAttribute(30, "onclick", true);
        // Escape is handled on the dialog element, so it works while the focus is inside the
        // dialog, for example on the first radio button.
        builder.AddAttribute(31, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));

        builder.OpenElement(32, "h2");
        builder.AddAttribute(33, "id", "import-title");
        builder.AddAttribute(34, "class", "dialog__title");
        builder.AddContent(35, L["Import_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n");

        builder.OpenElement(37, "p");
        builder.AddAttribute(38, "id", "import-text");
        builder.AddAttribute(39, "class", "dialog__text");
        builder.AddContent(40, Summary);
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n");

        builder.OpenElement(42, "fieldset");
        builder.AddAttribute(43, "class", "import-options");

        builder.OpenElement(44, "legend");
        builder.AddAttribute(45, "class", "visually-hidden");
        builder.AddContent(46, L["Import_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n");

        builder.OpenElement(48, "label");
        builder.AddAttribute(49, "class", "import-option " + (replace ? null : "is-selected"));
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "type", "radio");
        builder.AddAttribute(52, "name", "import-mode");
        builder.AddAttribute(53, "checked", !replace);
        builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { replace = false; }));
        // The captured reference is the target of the deferred focus in OnAfterRenderAsync.
        builder.AddElementReferenceCapture(55, value => { firstOption = value; });
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n");
        builder.OpenElement(57, "span");
        builder.AddAttribute(58, "class", "import-option__title");
        builder.AddContent(59, L["Import_Add"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n");
        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "import-option__text");
        builder.AddContent(63, L["Import_AddText"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n");

        builder.OpenElement(65, "label");
        builder.AddAttribute(66, "class", "import-option " + (replace ? "is-selected" : null));
        builder.OpenElement(67, "input");
        builder.AddAttribute(68, "type", "radio");
        builder.AddAttribute(69, "name", "import-mode");
        builder.AddAttribute(70, "checked", replace);
        builder.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { replace = true; }));
        builder.CloseElement();
        builder.AddMarkupContent(72, "\n");
        builder.OpenElement(73, "span");
        builder.AddAttribute(74, "class", "import-option__title");
        builder.AddContent(75, L["Import_Replace"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n");
        builder.OpenElement(77, "span");
        builder.AddAttribute(78, "class", "import-option__text");
        builder.AddContent(79, L["Import_ReplaceText"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(80, "\n");

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "dialog__actions");
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "type", "button");
        builder.AddAttribute(85, "class", "btn btn-secondary");
        builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(87, "disabled", busy);
        builder.AddContent(88, L["Common_Cancel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n");
        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "type", "button");
        // The replace choice gets the danger style because it overwrites stored events.
        builder.AddAttribute(92, "class", "btn " + (replace ? "btn-danger" : "btn-primary"));
        builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportAsync));
        builder.AddAttribute(94, "disabled", busy);
        builder.AddContent(95, replace ? L["Import_Replace"].Value : L["Import_Add"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// GetService returns null when the service is not registered, which switches the component to
    /// the InputFile path.
    /// </summary>
    protected override void OnInitialized() =>
        opener = Services.GetService<IFileOpener>();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // file is checked as well, since the dialog may have been closed before this render ran.
        if (focusPending && file is not null)
        {
            focusPending = false;
            await firstOption.FocusAsync();
        }
    }

    /// <summary>
    /// A null result, when no text was picked, does nothing. Any exception from picking or opening
    /// reports the generic error.
    /// </summary>
    async Task PickAsync()
    {
        busy = true;
        try
        {
            if (await opener!.PickTextAsync() is { } json)
                await OpenAsync(json);
        }
        catch (Exception)
        {
            await OnMessage.InvokeAsync(L["Common_Error"]);
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Only IOException is caught, which covers a file over MaxSize as well as read failures, and
    /// it is reported as an invalid import.
    /// </summary>
    async Task OnFileChosenAsync(InputFileChangeEventArgs e)
    {
        busy = true;
        try
        {
            await using var stream = e.File.OpenReadStream(MaxSize);
            using var reader = new StreamReader(stream);
            await OpenAsync(await reader.ReadToEndAsync());
        }
        catch (IOException)
        {
            await OnMessage.InvokeAsync(L["Settings_ImportInvalid"]);
        }
        finally
        {
            busy = false;
            // A new key after every attempt, whether it worked or failed, lets the same file be
            // chosen again.
            inputKey++;
        }
    }

    async Task OpenAsync(string json)
    {
        // Text that ExportFile.TryRead rejects reports the invalid-import message, and the dialog
        // stays closed.
        if (!ExportFile.TryRead(json, out var export))
        {
            await OnMessage.InvokeAsync(L["Settings_ImportInvalid"]);
            return;
        }

        // Passing null clears any message left by an earlier action.
        await OnMessage.InvokeAsync(null);
        // Loaded before file is set, so the Summary text shown on the next render reads
        // Preferences.TimeZone after the load.
        await Preferences.LoadAsync();
        file = export;
        replace = false;
        focusPending = true;
    }

    /// <summary>
    /// Sends the export's events with the chosen mode. The message reports the response's Imported
    /// and Skipped counts, and replace mode also reports the export moment. Only ApiException and
    /// HttpRequestException are turned into the generic error.
    /// </summary>
    async Task ImportAsync()
    {
        busy = true;

        string message;

        try
        {
            var response = await Store.ImportAsync(new ImportRequest(file!.Events, replace));

            message = replace
                ? L["Import_Restored", Display.Moment(file.ExportedAt.InZone(Preferences.TimeZone).LocalDateTime), response.Imported, response.Skipped]
                : L["Settings_Imported", response.Imported, response.Skipped];
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            message = L["Common_Error"];
        }
        finally
        {
            busy = false;
        }

        // The dialog closes after both a successful import and a handled failure, and busy is
        // already false at that point.
        file = null;
        await OnMessage.InvokeAsync(message);
    }

    /// <summary>
    /// Ignored while busy, so neither the backdrop, Escape nor Cancel can close the dialog during
    /// an import.
    /// </summary>
    void Cancel()
    {
        if (!busy)
            file = null;
    }

    void OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
            Cancel();
    }
}
