using Evtatec.Core.Events;
using Evtatec.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
namespace Evtatec.Shared.Components;
///<summary>A grid of icon buttons for choosing the event card background icon. The selected icon is highlighted; choosing another invokes <see cref="ValueChanged"/>. Because every icon is a fixed key from the controlled vocabulary, the picked value is always a known, valid value. Each option is an accessibly-named button (its tooltip is the icon's label).</summary>
public class IconPicker : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    ///<summary>The currently selected icon key; defaults to the party icon.</summary>
    [Parameter] public string Value { get; set; } = IconCatalog.Default;
    ///<summary>Fires with the chosen icon key.</summary>
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    ///<summary>The <c>id</c> of the element that labels this picker; it is set as the group's <c>aria-labelledby</c>. Required so the relationship is never silently broken.</summary>
    [Parameter, EditorRequired] public string LabelId { get; set; } = string.Empty;
    /// <summary>
    /// The picker keeps no selection of its own: the highlight moves only when the parent passes
    /// the chosen key back as Value.
    /// </summary>
    private Task Select(string key) => ValueChanged.InvokeAsync(key);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "icon-picker");
        builder.AddAttribute(2, "role", "radiogroup");
        builder.AddAttribute(3, "aria-labelledby", LabelId);
        // Options follow catalog order; a Value outside the catalog leaves every option unchecked.
        foreach (var key in IconCatalog.Keys)
        {
            var selected = key == Value;
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "role", "radio");
            builder.AddAttribute(7, "aria-checked", selected ? "true" : "false");
            // Label and tooltip both come from the resource "Icon_" plus the key; a key without
            // that entry shows the resource name instead.
            builder.AddAttribute(8, "aria-label", L["Icon_" + key].Value);
            builder.AddAttribute(9, "title", L["Icon_" + key].Value);
            builder.AddAttribute(10, "class", "icon-picker__option " + (selected ? "is-selected" : null));
            // Each pass captures its own key, so each button selects its own icon.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(key)));
            builder.OpenComponent<Icon>(12);
            builder.AddComponentParameter(13, "Name", key);
            builder.AddComponentParameter(14, "Size", 24);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
