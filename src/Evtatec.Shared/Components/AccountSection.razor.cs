/*
 * Loads the signed-in account's state once at initialization and renders it as a settings card
 * with sign-out, export, import and delete-account controls. A single busy flag is shared by every
 * action: while one runs, the buttons, the import component and the confirmation dialog are all
 * disabled. One status line, message, sits under the data buttons and is filled either by a failed
 * export or delete or by the import component. Deleting takes two steps: the trash button only
 * opens the confirmation dialog, and the dialog's confirm callback deletes the account and then
 * signs out. Only ApiException and HttpRequestException are turned into the localized error text;
 * other exceptions propagate.
 */
using System.Globalization;
using System.Linq;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

/// <summary>
/// The Settings → Account and data area.
/// </summary>
/// <remarks>
/// Shows who is signed in and offers signing out, exporting and importing the
/// account's data and, behind a confirmation, deleting the account.
/// </remarks>
public class AccountSection : ComponentBase
{
    /// <summary>
    /// Null until GetStateAsync returns, so every read goes through null-conditional access and a
    /// render before then shows no name and no initials.
    /// </summary>
    private AccountState? account;
    /// <summary>
    /// Each handler sets this first and clears it in a finally block, so a failed call never leaves
    /// the controls disabled.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Feeds the dialog's IsOpen. Cancel and a failed delete clear it, but a successful delete
    /// leaves it set.
    /// </summary>
    private bool confirmDelete;
    /// <summary>
    /// Null hides the status paragraph; each export or delete attempt clears it first so an old
    /// error does not linger.
    /// </summary>
    private string? message;

    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = null!;

    [Inject]
    private IFileSaver Files { get; set; } = null!;

    [Inject]
    private EvtatecApiClient Api { get; set; } = null!;

    [Inject]
    private IAccountService Accounts { get; set; } = null!;

    /// <summary>Up to two initials, from the name or else the e-mail address.</summary>
    private string Initials =>
        string.Concat((account?.Name ?? account?.Email ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(w => char.ToUpper(w[0], CultureInfo.CurrentCulture)));

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "section");
        builder.AddAttribute(2, "aria-labelledby", "account-title");

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "id", "account-title");
        builder.AddAttribute(5, "class", "section-label");
        builder.AddContent(6, L["Settings_Account"]);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "card section-card settings-grid");

        // Who is signed in, and the way out.
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "settings-row");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "account");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "avatar");
        builder.AddAttribute(16, "aria-hidden", "true");
        // Initials takes the first letter of up to two space-separated words. For example, "mary
        // ann smith" gives "MA", and an e-mail address with no spaces gives one letter.
        builder.AddContent(17, Initials);
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "account__text");

        builder.OpenElement(21, "p");
        builder.AddAttribute(22, "class", "settings-row__title");
        // The title falls back to the e-mail address when there is no name.
        builder.AddContent(23, account?.Name ?? account?.Email);
        builder.CloseElement();

        // The e-mail address gets its own line only when the name already holds the title, so it
        // never appears twice.
        if (account?.Email is not null && account.Name is not null)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "settings-row__text");
            builder.AddContent(26, account.Email);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "btn btn-secondary");
        // Passing this as receiver makes Blazor re-render the component around the handler, so
        // busy shows while the call is awaited.
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
        builder.AddAttribute(32, "disabled", busy);
        builder.OpenComponent<Icon>(33);
        builder.AddComponentParameter(34, "Name", "log-out");
        builder.AddComponentParameter(35, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(36, L["Settings_SignOut"]);
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(37, "\n");

        // The data: export, import, delete.
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "settings-row settings-row--divided");

        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "settings-row__title");
        builder.AddContent(42, L["Settings_Data"]);
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "button-row");

        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "class", "btn btn-secondary");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        builder.AddAttribute(50, "disabled", busy);
        builder.OpenComponent<Icon>(51);
        builder.AddComponentParameter(52, "Name", "download");
        builder.AddComponentParameter(53, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(54, L["Settings_Export"]);
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n");

        builder.OpenComponent<DataImport>(56);
        builder.AddComponentParameter(57, "Disabled", busy);
        // The import reports through this callback; storing the text is enough, because the
        // EventCallback triggers the re-render.
        builder.AddComponentParameter(58, "OnMessage", EventCallback.Factory.Create<string>(this, m => { message = m; }));
        builder.CloseComponent();
        builder.AddMarkupContent(59, "\n");

        builder.OpenElement(60, "button");
        builder.AddAttribute(61, "type", "button");
        builder.AddAttribute(62, "class", "btn btn-tertiary btn--danger");
        // This only opens the dialog; the actual deletion waits for its confirm button.
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmDelete = true; }));
        builder.AddAttribute(64, "disabled", busy);
        builder.OpenComponent<Icon>(65);
        builder.AddComponentParameter(66, "Name", "trash");
        builder.AddComponentParameter(67, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(68, L["Settings_DeleteAccount"]);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        if (message is not null)
        {
            builder.OpenElement(69, "p");
            builder.AddAttribute(70, "class", "field-hint");
            // The status role lets assistive technology announce the message when it appears.
            builder.AddAttribute(71, "role", "status");
            builder.AddContent(72, message);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n\n");

        builder.OpenComponent<ConfirmDialog>(74);
        builder.AddComponentParameter(75, "IsOpen", confirmDelete);
        // While busy, the dialog's buttons are disabled and its Cancel does nothing, so it cannot
        // close in the middle of a delete.
        builder.AddComponentParameter(76, "Busy", busy);
        builder.AddComponentParameter(77, "Title", L["Settings_DeleteTitle"].Value);
        builder.AddComponentParameter(78, "Text", L["Settings_DeleteText"].Value);
        builder.AddComponentParameter(79, "ConfirmLabel", L["Settings_DeleteAccount"].Value);
        builder.AddComponentParameter(80, "CancelLabel", L["Common_Cancel"].Value);
        builder.AddComponentParameter(81, "OnConfirm", EventCallback.Factory.Create(this, DeleteAccountAsync));
        builder.AddComponentParameter(82, "OnCancel", EventCallback.Factory.Create(this, () => { confirmDelete = false; }));
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        account = await Accounts.GetStateAsync(CancellationToken.None);
    }

    private async Task ExportAsync()
    {
        busy = true;
        // Clearing the message before the await means the re-render at the first await already
        // hides the previous result.
        message = null;

        try
        {
            var json = await Api.ExportAccountAsync(CancellationToken.None);
            // The JSON from the API is saved under this fixed file name with a JSON content type.
            await Files.SaveAsync("evtatec-export.json", "application/json", json);
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException)
        {
            // The LocalizedString converts implicitly to its string value here.
            message = L["Common_Error"];
        }
        finally
        {
            busy = false;
        }
    }

    private async Task DeleteAccountAsync()
    {
        busy = true;
        message = null;

        try
        {
            await Api.DeleteAccountAsync(CancellationToken.None);
            // Logout runs only if the delete call returned without throwing; a failed delete keeps
            // the user signed in.
            await Accounts.LogoutAsync();
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException)
        {
            // Closing the dialog on failure uncovers the error line beneath it.
            confirmDelete = false;
            message = L["Common_Error"];
        }
        finally
        {
            busy = false;
        }
    }

    private async Task SignOutAsync()
    {
        // Unlike the other actions, this leaves message as it is and catches nothing; the finally
        // block still clears busy if logout throws.
        busy = true;

        try
        {
            await Accounts.LogoutAsync();
        }
        finally
        {
            busy = false;
        }
    }
}
