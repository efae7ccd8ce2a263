using Evtatec.Core.Events;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Evtatec.Shared.Components;

/// <summary>
/// Renders the icon of an event in a sized badge, falling back to the default icon when the key
/// is not a known one.
/// </summary>
public class EventIcon : ComponentBase
{
    [Parameter, EditorRequired]
    public string IconKey { get; set; } = IconCatalog.Default;

    [Parameter]
    public string Size { get; set; } = "md";

    /// <summary>
    /// When true, adds the on-dark modifier class for placement on a dark background. Left false
    /// everywhere else.
    /// </summary>
    [Parameter]
    public bool OnDark { get; set; }

    /// <summary>
    /// Only "sm" and "lg" have their own pixel size; "md" and any other value draw at 24.
    /// </summary>
    private int IconSize => Size switch
    {
        "sm" => 16,
        "lg" => 32,
        _ => 24,
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // The modifier class is built from Size as given, so an unknown size still gets its own
        // class while drawing at 24 pixels.
        builder.AddAttribute(1, "class", "event-icon event-icon--" + Size + " " + (OnDark ? "event-icon--on-dark" : null));
        builder.AddAttribute(2, "aria-hidden", "true");

        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Name", IconCatalog.IsValid(IconKey) ? IconKey : IconCatalog.Default);
        builder.AddComponentParameter(5, "Size", IconSize);
        builder.CloseComponent();

        builder.CloseElement();
    }
}
