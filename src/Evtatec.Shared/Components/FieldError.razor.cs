/*
 * Looks up the field's entry in the error map and renders one alert paragraph. The paragraph joins
 * each localized message with a space. Nothing is rendered when the field has no entry or an empty
 * array.
 */
using Evtatec.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

/// <summary>
/// Shows the server's validation messages for one field, each code localised under its
/// <c>Validation_</c> key.
/// </summary>
public class FieldError : ComponentBase
{
    [Parameter, EditorRequired]
    public string Field { get; set; } = string.Empty;

    [Parameter, EditorRequired]
    public IReadOnlyDictionary<string, string[]> Errors { get; set; } = new Dictionary<string, string[]>();

    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Errors.TryGetValue(Field, out string[]? codes) && codes.Length != 0)
        {
            builder.OpenElement(0, "p");
            // The id is the field name with "-error" appended, so an input can reference this
            // message by that id.
            builder.AddAttribute(1, "id", Field + "-error");
            builder.AddAttribute(2, "class", "field-error");
            builder.AddAttribute(3, "role", "alert");
            // Each code is prefixed to form its key; the code "Required" is looked up as
            // "Validation_Required".
            builder.AddContent(4, string.Join(" ", codes.Select(code => L["Validation_" + code].Value)));
            builder.CloseElement();
        }
    }
}
