using Evtatec.Shared.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace Evtatec.Shared.Components;

/// <summary>
/// Renders the page once there is a signed-in account, and nothing until then.
/// </summary>
/// <remarks>
/// Needs the root's <see cref="CascadingAuthenticationState"/>: without it the
/// check sees a visitor that never signed in, and every page behind it stays blank.
///
/// Only where the app uses an account; otherwise the content renders directly.
/// </remarks>
public class SignedIn : ComponentBase
{
	[Inject]
	private AppMode Mode { get; set; } = default!;

	[Parameter, EditorRequired]
	public RenderFragment ChildContent { get; set; } = default!;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (Mode.UsesAccount)
		{
			builder.OpenComponent<AuthorizeView>(0);
			// Only Authorized is supplied, so AuthorizeView renders nothing while checking and for
			// a visitor who is not signed in.
			builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context =>
				authorized => authorized.AddContent(2, ChildContent)));
			builder.CloseComponent();
			// Returns so the content is not also rendered directly below.
			return;
		}

		builder.AddContent(3, ChildContent);
	}
}
