/*
 * Renders the settings section for data kept on the device, with an export button, the DataImport
 * component, a delete-all button behind a ConfirmDialog, and a status line. Export gets the
 * profile, has the device store turn it and the stored data into JSON, and saves the result as a
 * file. Delete clears the store after the user confirms. One busy flag disables all three actions
 * while an export or delete runs, including DataImport through its Disabled parameter. message
 * holds the latest outcome, and DataImport writes to it as well.
 */
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Evtatec.Shared.Services.Device;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

public class DeviceDataSection : ComponentBase
{
    bool busy;
    /// <summary>
    /// Controls ConfirmDialog.IsOpen. The delete button sets it, and cancelling or finishing
    /// DeleteAsync clears it.
    /// </summary>
    bool confirmDelete;
    /// <summary>
    /// While null, the status paragraph is not rendered.
    /// </summary>
    string? message;

    [Inject] IStringLocalizer<AppStrings> L { get; set; } = null!;
    [Inject] DeviceEventStore Store { get; set; } = null!;
    [Inject] IProfileStore Profiles { get; set; } = null!;
    [Inject] IFileSaver Files { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "section");
        builder.AddAttribute(2, "aria-labelledby", "device-data-title");

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "id", "device-data-title");
        builder.AddAttribute(5, "class", "section-label");
        builder.AddContent(6, L["Settings_Data"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "card section-card settings-grid");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "settings-row");
        builder.OpenElement(12, "div");
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "settings-row__title");
        builder.AddContent(15, L["Settings_DeviceData"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");
        builder.OpenElement(17, "p");
        builder.AddAttribute(18, "class", "settings-row__text");
        builder.AddContent(19, L["Settings_DeviceDataText"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "settings-row settings-row--divided");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "button-row");

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "btn btn-secondary");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        builder.AddAttribute(29, "disabled", busy);
        builder.OpenComponent<Icon>(30);
        builder.AddComponentParameter(31, "Name", "download");
        builder.AddComponentParameter(32, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(33, L["Settings_Export"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n");

        builder.OpenComponent<DataImport>(35);
        builder.AddComponentParameter(36, "Disabled", busy);
        // Whatever DataImport reports, including null to clear it, replaces this section's
        // message.
        builder.AddComponentParameter(37, "OnMessage", EventCallback.Factory.Create<string>(this, m => { message = m; }));
        builder.CloseComponent();
        builder.AddMarkupContent(38, "\n");

        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "class", "btn btn-tertiary btn--danger");
        // The button only opens the confirmation, and the deletion runs in DeleteAsync from
        // OnConfirm.
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmDelete = true; }));
        builder.AddAttribute(43, "disabled", busy);
        builder.OpenComponent<Icon>(44);
        builder.AddComponentParameter(45, "Name", "trash");
        builder.AddComponentParameter(46, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(47, L["Settings_DeleteData"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        if (message is not null)
        {
            builder.OpenElement(48, "p");
            builder.AddAttribute(49, "class", "field-hint");
            // role="status" lets assistive technology announce the new outcome text.
            builder.AddAttribute(50, "role", "status");
            builder.AddContent(51, message);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n\n");

        builder.OpenComponent<ConfirmDialog>(53);
        builder.AddComponentParameter(54, "IsOpen", confirmDelete);
        // Passing busy lets the dialog reflect a deletion in progress.
        builder.AddComponentParameter(55, "Busy", busy);
        builder.AddComponentParameter(56, "Title", L["Settings_DeleteDataTitle"].Value);
        builder.AddComponentParameter(57, "Text", L["Settings_DeleteDataText"].Value);
        builder.AddComponentParameter(58, "ConfirmLabel", L["Settings_DeleteData"].Value);
        builder.AddComponentParameter(59, "CancelLabel", L["Common_Cancel"].Value);
        builder.AddComponentParameter(60, "OnConfirm", EventCallback.Factory.Create(this, DeleteAsync));
        builder.AddComponentParameter(61, "OnCancel", EventCallback.Factory.Create(this, () => { confirmDelete = false; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Clears the old message first, so a stale result is not shown during or after the export. Any
    /// exception from loading the profile, exporting or saving shows the generic error.
    /// </summary>
    async Task ExportAsync()
    {
        busy = true;
        message = null;

        try
        {
            var json = await Store.ExportAsync(await Profiles.GetProfileAsync());
            // The file name and MIME type are fixed, so every export uses the same name.
            await Files.SaveAsync("evtatec-export.json", "application/json", json);
        }
        catch (Exception)
        {
            message = L["Common_Error"];
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Only ApiException is turned into the generic error, and a success sets the deleted message.
    /// </summary>
    async Task DeleteAsync()
    {
        busy = true;
        message = null;

        try
        {
            await Store.DeleteAllAsync();
            message = L["Settings_DataDeleted"];
        }
        catch (ApiException)
        {
            message = L["Common_Error"];
        }
        finally
        {
            busy = false;
            // The confirmation closes in finally, both after success and after a handled failure.
            confirmDelete = false;
        }
    }
}
