/*
 * Builds the welcome page for a visitor who is not signed in, writing the render tree by hand: a
 * title, a hero with the brand mark, a three-item feature list, a sign-in button, a sign-up hint,
 * then the download links and footer. All visible text is looked up by key in the AppStrings
 * localizer. Sign-in begins only when the button's click reaches SignIn, which hands the current
 * page's path to the account service. The busy and failed fields that SignIn sets are read by the
 * next render to disable the button and show the error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;

namespace Evtatec.Shared.Components;

/// <summary>
/// The screen an unrecognized visitor sees in the account deployment.
/// </summary>
/// <remarks>
/// Opt-in sign-in: nothing redirects a visitor at load; signing in starts only
/// when the visitor taps the button.
/// </remarks>
public class LoginScreen : ComponentBase
{
	[Inject]
	private IAccountService Accounts { get; set; } = default!;

	[Inject]
	private NavigationManager Navigation { get; set; } = default!;

	[Inject]
	private IStringLocalizer<AppStrings> L { get; set; } = default!;

	[Inject]
	private ILogger<LoginScreen> Logger { get; set; } = default!;

	/// <summary>
	/// True from the start of SignIn until LoginAsync settles; while it is set, the render marks
	/// the button disabled so repeated taps do not start more sign-ins.
	/// </summary>
	private bool busy;
	private bool failed;

	/// <summary>
	/// Each sequence number is a literal tied to its place in this method, so the renderer's diff
	/// can match nodes across renders. The optional link and error blocks keep numbers of their
	/// own, and any added node needs a number that no other position uses.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Evtatec")));
		builder.CloseComponent();
		builder.AddMarkupContent(3, "\r\n\r\n");

		builder.OpenElement(4, "section");
		builder.AddAttribute(5, "class", "welcome");
		// Points screen readers at the h1 below, so the id set there must stay "welcome-title" for
		// this label to resolve.
		builder.AddAttribute(6, "aria-labelledby", "welcome-title");

		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "welcome__hero");
		builder.OpenComponent<BrandMark>(9);
		builder.AddComponentParameter(10, "Size", "lg");
		builder.AddComponentParameter(11, "Inverse", true);
		builder.CloseComponent();
		builder.AddMarkupContent(12, "\r\n        ");
		builder.OpenElement(13, "h1");
		builder.AddAttribute(14, "id", "welcome-title");
		builder.AddAttribute(15, "class", "welcome__title");
		builder.AddContent(16, L["Login_Title"].Value);
		builder.CloseElement();
		builder.AddMarkupContent(17, "\r\n        ");
		builder.OpenElement(18, "p");
		builder.AddAttribute(19, "class", "welcome__text");
		builder.AddContent(20, L["Login_Text"].Value);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(21, "\r\n    ");

		builder.OpenElement(22, "div");
		builder.AddAttribute(23, "class", "welcome__body");

		builder.OpenElement(24, "ul");
		builder.AddAttribute(25, "class", "features");

		builder.OpenElement(26, "li");
		builder.AddAttribute(27, "class", "feature");
		builder.OpenElement(28, "span");
		builder.AddAttribute(29, "class", "feature__icon");
		builder.AddAttribute(30, "aria-hidden", "true");
		builder.OpenComponent<Icon>(31);
		builder.AddComponentParameter(32, "Name", "timer");
		builder.AddComponentParameter(33, "Size", 20);
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddContent(34, L["Login_Feature_Counter"].Value);
		builder.CloseElement();
		builder.AddMarkupContent(35, "\r\n            ");

		builder.OpenElement(36, "li");
		builder.AddAttribute(37, "class", "feature");
		builder.OpenElement(38, "span");
		builder.AddAttribute(39, "class", "feature__icon");
		builder.AddAttribute(40, "aria-hidden", "true");
		builder.OpenComponent<Icon>(41);
		builder.AddComponentParameter(42, "Name", "sparkles");
		builder.AddComponentParameter(43, "Size", 20);
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddContent(44, L["Login_Feature_Jubilees"].Value);
		builder.CloseElement();
		builder.AddMarkupContent(45, "\r\n            ");

		builder.OpenElement(46, "li");
		builder.AddAttribute(47, "class", "feature");
		builder.OpenElement(48, "span");
		builder.AddAttribute(49, "class", "feature__icon");
		builder.AddAttribute(50, "aria-hidden", "true");
		builder.OpenComponent<Icon>(51);
		builder.AddComponentParameter(52, "Name", "bell");
		builder.AddComponentParameter(53, "Size", 20);
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddContent(54, L["Login_Feature_Push"].Value);
		builder.CloseElement();

		builder.CloseElement();

		// The learn-more link is emitted only when running in the browser; on other hosts this
		// whole block, with sequence numbers 55 to 62, is absent.
		if (OperatingSystem.IsBrowser())
		{
			builder.OpenElement(55, "a");
			builder.AddAttribute(56, "class", "btn btn-tertiary welcome__more");
			builder.AddAttribute(57, "href", "info");
			builder.AddContent(58, L["Login_LearnMore"].Value);
			builder.AddMarkupContent(59, "\r\n                ");
			builder.OpenComponent<Icon>(60);
			builder.AddComponentParameter(61, "Name", "chevron-right");
			builder.AddComponentParameter(62, "Size", 18);
			builder.CloseComponent();
			builder.CloseElement();
		}

		builder.OpenElement(63, "button");
		builder.AddAttribute(64, "type", "button");
		builder.AddAttribute(65, "class", "btn btn-primary btn-wide");
		builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignIn));
		builder.AddAttribute(67, "disabled", busy);
		builder.AddContent(68, L["Login_Button"].Value);
		builder.CloseElement();

		if (failed)
		{
			builder.OpenElement(69, "p");
			builder.AddAttribute(70, "class", "field-error welcome__error");
			builder.AddAttribute(71, "role", "alert");
			builder.AddContent(72, L["Common_Error"].Value);
			builder.CloseElement();
		}

		builder.OpenElement(73, "p");
		builder.AddAttribute(74, "class", "welcome__hint");
		builder.AddContent(75, L["Login_SignUpHint"].Value);
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(76, "\r\n\r\n");

		builder.OpenComponent<AppDownloads>(77);
		builder.AddComponentParameter(78, "Id", "login-downloads");
		builder.CloseComponent();
		builder.AddMarkupContent(79, "\r\n\r\n");

		builder.OpenComponent<AppFooter>(80);
		builder.CloseComponent();
	}

	// Sign in and bring the visitor back to where they were.
	private async Task SignIn()
	{
		// Set before the await so the render Blazor performs when the handler first yields already
		// shows the button disabled. Clearing failed hides an earlier error while the new attempt
		// runs.
		busy = true;
		failed = false;
		try
		{
			await Accounts.LoginAsync("/" + Navigation.ToBaseRelativePath(Navigation.Uri));
		}
		catch (Exception e)
		{
			// Any exception type is caught, not only HTTP or API errors. The detail goes to the
			// log, and the visitor sees the generic Common_Error text.
			Logger.LogWarning(e, "Sign-in failed.");
			failed = true;
		}
		finally
		{
			// Placed in finally so the button is re-enabled after either outcome; the render after
			// the handler completes picks up this change and failed together.
			busy = false;
		}
	}
}
