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
    private AccountState? account;
    private bool busy;
    private bool confirmDelete;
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
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "section");
        __builder.AddAttribute(2, "aria-labelledby", "account-title");

        __builder.OpenElement(3, "h2");
        __builder.AddAttribute(4, "id", "account-title");
        __builder.AddAttribute(5, "class", "section-label");
        __builder.AddContent(6, L["Settings_Account"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n");

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "card section-card settings-grid");

        // Who is signed in, and the way out.
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "settings-row");

        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "account");

        __builder.OpenElement(14, "span");
        __builder.AddAttribute(15, "class", "avatar");
        __builder.AddAttribute(16, "aria-hidden", "true");
        __builder.AddContent(17, Initials);
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\n");

        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "account__text");

        __builder.OpenElement(21, "p");
        __builder.AddAttribute(22, "class", "settings-row__title");
        __builder.AddContent(23, account?.Name ?? account?.Email);
        __builder.CloseElement();

        if (account?.Email is not null && account.Name is not null)
        {
            __builder.OpenElement(24, "p");
            __builder.AddAttribute(25, "class", "settings-row__text");
            __builder.AddContent(26, account.Email);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\n");

        __builder.OpenElement(28, "button");
        __builder.AddAttribute(29, "type", "button");
        __builder.AddAttribute(30, "class", "btn btn-secondary");
        __builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
        __builder.AddAttribute(32, "disabled", busy);
        __builder.OpenComponent<Icon>(33);
        __builder.AddComponentParameter(34, "Name", "log-out");
        __builder.AddComponentParameter(35, "Size", 18);
        __builder.CloseComponent();
        __builder.AddContent(36, L["Settings_SignOut"]);
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.AddMarkupContent(37, "\n");

        // The data: export, import, delete.
        __builder.OpenElement(38, "div");
        __builder.AddAttribute(39, "class", "settings-row settings-row--divided");

        __builder.OpenElement(40, "span");
        __builder.AddAttribute(41, "class", "settings-row__title");
        __builder.AddContent(42, L["Settings_Data"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\n");

        __builder.OpenElement(44, "div");
        __builder.AddAttribute(45, "class", "button-row");

        __builder.OpenElement(46, "button");
        __builder.AddAttribute(47, "type", "button");
        __builder.AddAttribute(48, "class", "btn btn-secondary");
        __builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        __builder.AddAttribute(50, "disabled", busy);
        __builder.OpenComponent<Icon>(51);
        __builder.AddComponentParameter(52, "Name", "download");
        __builder.AddComponentParameter(53, "Size", 18);
        __builder.CloseComponent();
        __builder.AddContent(54, L["Settings_Export"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\n");

        __builder.OpenComponent<DataImport>(56);
        __builder.AddComponentParameter(57, "Disabled", busy);
        __builder.AddComponentParameter(58, "OnMessage", EventCallback.Factory.Create<string>(this, m => { message = m; }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(59, "\n");

        __builder.OpenElement(60, "button");
        __builder.AddAttribute(61, "type", "button");
        __builder.AddAttribute(62, "class", "btn btn-tertiary btn--danger");
        __builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmDelete = true; }));
        __builder.AddAttribute(64, "disabled", busy);
        __builder.OpenComponent<Icon>(65);
        __builder.AddComponentParameter(66, "Name", "trash");
        __builder.AddComponentParameter(67, "Size", 18);
        __builder.CloseComponent();
        __builder.AddContent(68, L["Settings_DeleteAccount"]);
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();

        if (message is not null)
        {
            __builder.OpenElement(69, "p");
            __builder.AddAttribute(70, "class", "field-hint");
            __builder.AddAttribute(71, "role", "status");
            __builder.AddContent(72, message);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(73, "\n\n");

        __builder.OpenComponent<ConfirmDialog>(74);
        __builder.AddComponentParameter(75, "IsOpen", confirmDelete);
        __builder.AddComponentParameter(76, "Busy", busy);
        __builder.AddComponentParameter(77, "Title", L["Settings_DeleteTitle"].Value);
        __builder.AddComponentParameter(78, "Text", L["Settings_DeleteText"].Value);
        __builder.AddComponentParameter(79, "ConfirmLabel", L["Settings_DeleteAccount"].Value);
        __builder.AddComponentParameter(80, "CancelLabel", L["Common_Cancel"].Value);
        __builder.AddComponentParameter(81, "OnConfirm", EventCallback.Factory.Create(this, DeleteAccountAsync));
        __builder.AddComponentParameter(82, "OnCancel", EventCallback.Factory.Create(this, () => { confirmDelete = false; }));
        __builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        account = await Accounts.GetStateAsync(CancellationToken.None);
    }

    private async Task ExportAsync()
    {
        busy = true;
        message = null;

        try
        {
            var json = await Api.ExportAccountAsync(CancellationToken.None);
            await Files.SaveAsync("evtatec-export.json", "application/json", json);
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException)
        {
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
            await Accounts.LogoutAsync();
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException)
        {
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
