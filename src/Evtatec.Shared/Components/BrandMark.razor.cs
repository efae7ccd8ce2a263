using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Evtatec.Shared.Components;

/// <summary>
/// The Evtatec mark — the sun as a star.
/// </summary>
/// <remarks>
/// A decorative mark, hidden from assistive technology. Inline and painted in
/// the current colour, so it picks up the surface behind it.
/// </remarks>
public class BrandMark : ComponentBase
{
    /// <summary>Painted for a dark surface.</summary>
    [Parameter]
    public bool Inverse { get; set; }

    /// <summary>The box it occupies: sm for the app bar, md for the About dialog, lg for the welcome and empty screens.</summary>
    [Parameter]
    public string Size { get; set; } = "md";

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // Size is appended unchanged as a modifier, for example brand-mark--sm. When Inverse is
        // false the null adds nothing, leaving only a trailing space.
        builder.AddAttribute(1, "class", "brand-mark brand-mark--" + Size + " " + (Inverse ? "brand-mark--inverse" : null));
        builder.AddAttribute(2, "aria-hidden", "true");
        // fill="currentColor" takes the text colour of the surrounding element. focusable="false"
        // keeps the svg out of keyboard focus.
        builder.AddMarkupContent(3, """<svg viewBox="0 0 24 24" focusable="false"><path d="M12 3.5c.55 4.6 3.4 7.45 8 8v1c-4.6.55-7.45 3.4-8 8h-1c-.55-4.6-3.4-7.45-8-8v-1c4.6-.55 7.45-3.4 8-8z" transform="translate(.5 0)" fill="currentColor"></path></svg>""");
        builder.CloseElement();
    }
}
