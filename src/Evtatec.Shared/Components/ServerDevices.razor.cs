/*
 * Shows the account's registered push devices under a Settings label and lets each be deleted.
 * OnInitializedAsync fetches the list once through the API client and copies it into the devices
 * field. BuildRenderTree then picks one of three states: null (still loading, or the load failed
 * and message says so), an empty list, or one row per device. A row's remove button calls
 * RemoveAsync, which deletes on the server first and drops the row locally only after that call
 * returns.
 */
using Evtatec.Core.Contracts;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

/// <summary>
/// The devices that can receive pushes for this account, each one removable.
/// </summary>
public class ServerDevices : ComponentBase
{
	[Inject]
	private EvtatecApiClient Api { get; set; } = default!;

	[Inject]
	private AppPreferences Preferences { get; set; } = default!;

	[Inject]
	private IStringLocalizer<AppStrings> L { get; set; } = default!;

	private List<DeviceResponse>? devices;
	private string? message;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "field");
		builder.OpenElement(2, "span");
		builder.AddAttribute(3, "class", "field-label");
		builder.AddContent(4, L["Settings_Devices"].Value);
		builder.CloseElement();

		// devices is null both before the fetch completes and after it fails; message tells the
		// two apart, so while loading only the label renders.
		if (devices == null)
		{
			if (message != null)
			{
				builder.OpenElement(5, "p");
				builder.AddAttribute(6, "class", "field-hint");
				builder.AddAttribute(7, "role", "status");
				builder.AddContent(8, message);
				builder.CloseElement();
			}
		}
		else if (devices.Count == 0)
		{
			builder.OpenElement(9, "p");
			builder.AddAttribute(10, "class", "field-hint");
			builder.AddContent(11, L["Settings_NoDevices"].Value);
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(12, "ul");
			builder.AddAttribute(13, "class", "alert-list");

			foreach (var device in devices)
			{
				// The platform's display name comes from a key built from the enum value, such as
				// Platform_Web for DevicePlatform.Web. The remove label instead falls back to the
				// raw enum name when the device has no name.
				var platformName = L[$"Platform_{device.Platform}"].Value;
				var removeLabel = L["Settings_RemoveDevice", device.Name ?? device.Platform.ToString()].Value;

				builder.OpenElement(14, "li");
				builder.AddAttribute(15, "class", "alert-list__item");

				builder.OpenElement(16, "span");
				builder.AddAttribute(17, "class", "alert-list__icon");
				builder.AddAttribute(18, "aria-hidden", "true");
				builder.OpenComponent<Icon>(19);
				builder.AddComponentParameter(20, "Name", device.Platform == DevicePlatform.Web ? "globe" : "bell");
				builder.AddComponentParameter(21, "Size", 18);
				builder.CloseComponent();
				builder.CloseElement();
				builder.AddMarkupContent(22, "\r\n                    ");

				builder.OpenElement(23, "div");
				builder.AddAttribute(24, "class", "alert-list__body");
				builder.OpenElement(25, "span");
				builder.AddAttribute(26, "class", "alert-list__title");
				builder.AddContent(27, device.Name ?? platformName);
				builder.CloseElement();
				builder.AddMarkupContent(28, "\r\n                        ");
				builder.OpenElement(29, "span");
				builder.AddAttribute(30, "class", "alert-list__meta");
				builder.AddContent(31, platformName);
				builder.AddMarkupContent(32, " · ");
				// LastSeenAt is shifted into the time zone held in AppPreferences before
				// Display.Moment formats the local date and time.
				builder.AddContent(33, L["Settings_LastSeen",
					Display.Moment(device.LastSeenAt.InZone(Preferences.TimeZone).LocalDateTime)].Value);
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(34, "\r\n                    ");

				builder.OpenElement(35, "button");
				builder.AddAttribute(36, "type", "button");
				builder.AddAttribute(37, "class", "icon-btn icon-btn--danger");
				// The lambda captures the foreach variable, which is fresh on each iteration, so
				// each button deletes the device of its own row.
				builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(device)));
				builder.AddAttribute(39, "aria-label", removeLabel);
				builder.AddAttribute(40, "title", removeLabel);
				builder.OpenComponent<Icon>(41);
				builder.AddComponentParameter(42, "Name", "trash");
				builder.AddComponentParameter(43, "Size", 18);
				builder.CloseComponent();
				builder.CloseElement();

				builder.CloseElement();
			}

			builder.CloseElement();

			// Removal errors appear under the list; in the empty-list branch, message is not
			// rendered.
			if (message != null)
			{
				builder.OpenElement(44, "p");
				builder.AddAttribute(45, "class", "field-hint");
				builder.AddAttribute(46, "role", "status");
				builder.AddContent(47, message);
				builder.CloseElement();
			}
		}

		builder.CloseElement();
	}

	protected override async Task OnInitializedAsync()
	{
		try
		{
			var response = await Api.GetDevicesAsync();

			// Copied into a new List so that RemoveAsync can drop entries without touching the
			// response.
			devices = [.. response];
		}
		catch (Exception e) when (e is ApiException or HttpRequestException)
		{
			// Only API and HTTP failures are caught here; any other exception leaves
			// initialization unhandled. devices stays null, so this error shows instead of the
			// empty-list hint.
			message = L["Common_Error"];
		}
	}

	private async Task RemoveAsync(DeviceResponse device)
	{
		// Clears any error left by an earlier removal before this one is attempted.
		message = null;

		try
		{
			await Api.DeleteDeviceAsync(device.Id);

			// The row is removed locally only after the server call succeeds; if that call throws,
			// the row stays and message carries the error.
			devices?.Remove(device);
		}
		catch (Exception e) when (e is ApiException or HttpRequestException)
		{
			message = L["Common_Error"];
		}
	}
}
