using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Evtatec.Shared.Components;

/// <summary>
/// A named line icon of the given size, hidden from assistive technology.
/// </summary>
/// <remarks>
/// The icon art is not shipped: every name renders a blank placeholder of the same box, so the
/// layout around it holds.
/// </remarks>
public class Icon : ComponentBase
{
    /// <summary>The icon's name, such as "check" or "trash".</summary>
    [Parameter]
    public string Name { get; set; } = string.Empty;

    /// <summary>Width and height in pixels.</summary>
    [Parameter]
    public int Size { get; set; } = 24;

    [Parameter]
    public string? CssClass { get; set; }

    [Parameter]
    public string StrokeWidth { get; set; } = "1.75";

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // A null CssClass only leaves a trailing space in the class list.
        builder.AddAttribute(1, "class", "icon icon--" + Name + " " + CssClass);
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        // The view box stays 24 by 24 whatever Size is, so the drawing scales with it: Size 18
        // renders it at three quarters.
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        builder.AddAttribute(5, "fill", "none");
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", StrokeWidth);
        builder.AddAttribute(8, "aria-hidden", "true");
        // Keeps the decorative svg out of keyboard focus.
        builder.AddAttribute(9, "focusable", "false");
        builder.CloseElement();
    }
}
