using Evtatec.Core.Contracts;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

/// <summary>
/// Turns phone push on, on the device that is asking.
/// </summary>
/// <remarks>
/// One notice, not a switch that has to be kept in sync: the prompt only opens on a
/// tap, so "turned off" cannot be a stored fact, and telling the visitor so is the
/// same as offering the tap that answers it.
///
/// Where the platform needs the prompt hung on a native button
/// (<see cref="IPushService.NeedsNativeButton"/>), the button is bound once it is
/// rendered; otherwise a plain click enables push.
/// </remarks>
public class PushSetup : ComponentBase
{
	[Inject] private IPushService Push { get; set; } = default!;
	[Inject] private AppMode Mode { get; set; } = default!;
	[Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

	/// <summary>
	/// Shows the "send me a test" button once push is on.
	/// </summary>
	[Parameter]
	public bool ShowTest { get; set; }

	/// <summary>
	/// Null until GetStateAsync returns; a null state renders nothing.
	/// </summary>
	private PushState? state;
	private string? problem;

	// The element the native prompt has to hang on.
	private ElementReference enableButton;
	/// <summary>
	/// OnAfterRenderAsync runs after every render. This flag limits binding to once per time the
	/// Available button appears.
	/// </summary>
	private bool bound;

	private bool busy;

	private bool testing;
	private string? testMessage;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		switch (state)
		{
			case null:
				break;

			case PushState.Enabled:
				builder.OpenElement(0, "div");
				builder.AddAttribute(1, "class", "push-setup push-setup--enabled");
				builder.OpenElement(2, "span");
				builder.AddAttribute(3, "class", "push-setup__status");
				builder.OpenComponent<Icon>(4);
				builder.AddComponentParameter(5, "Name", "check");
				builder.AddComponentParameter(6, "Size", 18);
				builder.CloseComponent();
				builder.AddContent(7, L["Push_Enabled"].Value);
				builder.CloseElement();
				if (ShowTest)
				{
					builder.OpenElement(8, "button");
					builder.AddAttribute(9, "type", "button");
					builder.AddAttribute(10, "class", "btn btn-secondary btn-small");
					builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendTestAsync));
					builder.AddAttribute(12, "disabled", testing);
					builder.AddContent(13, L["Push_Test"].Value);
					builder.CloseElement();
				}
				builder.CloseElement();

				if (testMessage != null)
				{
					builder.OpenElement(14, "p");
					builder.AddAttribute(15, "class", "field-hint");
					builder.AddAttribute(16, "role", "status");
					builder.AddContent(17, testMessage);
					builder.CloseElement();
				}
				break;

			case PushState.Available:
				builder.OpenElement(18, "div");
				builder.AddAttribute(19, "class", "push-setup");
				builder.OpenElement(20, "span");
				builder.AddAttribute(21, "class", "push-setup__icon");
				builder.AddAttribute(22, "aria-hidden", "true");
				builder.OpenComponent<Icon>(23);
				builder.AddComponentParameter(24, "Name", "bell");
				builder.AddComponentParameter(25, "Size", 20);
				builder.CloseComponent();
				builder.CloseElement();
				builder.AddMarkupContent(26, "\r\n            ");
				builder.OpenElement(27, "p");
				builder.AddAttribute(28, "class", "push-setup__text");
				builder.AddContent(29, L["Push_Explain"].Value);
				builder.CloseElement();

				if (Push.NeedsNativeButton)
				{
					builder.OpenElement(30, "button");
					builder.AddAttribute(31, "type", "button");
					builder.AddAttribute(32, "class", "btn btn-primary btn-small push-setup__button");
					// The native button has no onclick. The push service owns the click and
					// reports back through OnChanged. The reference is only filled after
					// rendering, which is why binding waits for OnAfterRenderAsync.
					builder.AddElementReferenceCapture(33, element => enableButton = element);
					builder.AddContent(34, L["Push_Enable"].Value);
					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(35, "button");
					builder.AddAttribute(36, "type", "button");
					builder.AddAttribute(37, "class", "btn btn-primary btn-small push-setup__button");
					builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnableAsync));
					builder.AddAttribute(39, "disabled", busy);
					builder.AddContent(40, L["Push_Enable"].Value);
					builder.CloseElement();
				}
				builder.CloseElement();

				if (problem != null)
				{
					builder.OpenElement(41, "p");
					builder.AddAttribute(42, "class", "notice notice--warning");
					builder.AddAttribute(43, "role", "alert");
					builder.OpenComponent<Icon>(44);
					builder.AddComponentParameter(45, "Name", "alert");
					builder.AddComponentParameter(46, "Size", 18);
					builder.CloseComponent();
					builder.AddMarkupContent(47, "\r\n                ");
					// "dismissed" has its own message. Any other problem text is passed into
					// Push_Failed as its argument.
					builder.AddContent(48, problem == "dismissed"
						? L["Push_Dismissed"].Value
						: L["Push_Failed", problem].Value);
					builder.CloseElement();
				}
				break;

			default:
				builder.OpenElement(49, "p");
				builder.AddAttribute(50, "class", "notice notice--warning");
				builder.AddAttribute(51, "role", "status");
				builder.OpenComponent<Icon>(52);
				builder.AddComponentParameter(53, "Name", "alert");
				builder.AddComponentParameter(54, "Size", 18);
				builder.CloseComponent();
				// Every remaining state reads its text from "Push_" plus the state's name, so each
				// such value needs a matching resource.
				builder.AddContent(55, L[$"Push_{state}"].Value);
				builder.CloseElement();
				break;
		}
	}

	protected override async Task OnInitializedAsync() =>
		state = await Push.GetStateAsync();

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Wired once the button is in the tree; re-done only when a change brings
		// the state back to Available.
		if (state == PushState.Available && Push.NeedsNativeButton && !bound)
		{
			// Set before the await so a render that happens during binding does not bind a second
			// time.
			bound = true;
			await Push.BindEnableButtonAsync(enableButton, OnChanged);
		}
	}

	// The push service calls back from outside the renderer.
	private Task OnChanged(PushState newState, string? newProblem) => InvokeAsync(() =>
	{
		state = newState;
		problem = newProblem;
		bound = false;
		StateHasChanged();
	});

	private async Task EnableAsync()
	{
		busy = true;
		try
		{
			state = await Push.EnableAsync();
		}
		finally
		{
			// Re-enables the button even when EnableAsync throws.
			busy = false;
		}
	}

	private async Task SendTestAsync()
	{
		testing = true;

		try
		{
			var response = await Push.SendTestAsync();

			// Without an account there are no delivery counts to report, only that
			// the request got through.
			testMessage = Mode.UsesAccount
				? L["Push_TestResult", response.Delivered, response.Devices]
				: L["Push_TestShown"];
		}
		catch (Exception e) when (e is ApiException or HttpRequestException)
		{
			testMessage = L["Common_Error"];
		}
		finally
		{
			testing = false;
		}
	}
}
