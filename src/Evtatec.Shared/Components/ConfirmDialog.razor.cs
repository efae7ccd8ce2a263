using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Evtatec.Shared.Components;

/// <summary>
/// A modal question: an overlay, a card, two buttons.
/// </summary>
/// <remarks>
/// <para>
/// Escape and a click on the overlay both take the way out: cancel, and send
/// nothing. A dialog carries no state to keep; it waits until opened and takes
/// what it asks for as parameters.
/// </para>
/// <para>
/// Opening it moves the focus into it, to the way out, so a keyboard or
/// screen-reader user lands inside the modal. Text, not colour, tells the two
/// buttons apart.
/// </para>
/// </remarks>
public class ConfirmDialog : ComponentBase
{
    /// <summary>
    /// This is captured on every render of the cancel button. It refers to no element while the
    /// dialog is closed.
    /// </summary>
    private ElementReference cancelButton;
    private bool focusPending;
    private bool wasOpen;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While closed the dialog renders nothing, so the captured button exists only while it is
        // open.
        if (!IsOpen)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dialog");
        builder.AddAttribute(5, "role", "alertdialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "dialog-title");
        builder.AddAttribute(8, "aria-describedby", "dialog-text");
        // Clicks inside the card stop here, so they never reach the backdrop and cancel.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        // Escape is heard only while focus is inside the card, which is one reason focus is moved
        // there on opening.
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));

        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "id", "dialog-title");
        builder.AddAttribute(13, "class", "dialog__title");
        builder.AddContent(14, Title);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");

        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "id", "dialog-text");
        builder.AddAttribute(18, "class", "dialog__text");
        builder.AddContent(19, Text);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");

        builder.AddContent(21, ChildContent);
        builder.AddMarkupContent(22, "\n");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "dialog__actions");

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "btn btn-secondary");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        // Both buttons are disabled while Busy. Cancel also ignores the backdrop and Escape then.
        builder.AddAttribute(29, "disabled", Busy);
        builder.AddElementReferenceCapture(30, value => cancelButton = value);
        builder.AddContent(31, CancelLabel);
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n");

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "class", "btn " + (Destructive ? "btn-danger" : "btn-primary"));
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddAttribute(37, "disabled", Busy);
        builder.AddContent(38, ConfirmLabel);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The question.</summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    /// <summary>What the dialog asks for, in a sentence.</summary>
    [Parameter, EditorRequired]
    public string Text { get; set; } = string.Empty;

    /// <summary>Whether the question is being shown.</summary>
    [Parameter]
    public bool IsOpen { get; set; }

    /// <summary>The confirming button — "Delete", "Install".</summary>
    [Parameter, EditorRequired]
    public string ConfirmLabel { get; set; } = string.Empty;

    /// <summary>The cancelling button — "Cancel".</summary>
    [Parameter, EditorRequired]
    public string CancelLabel { get; set; } = string.Empty;

    /// <summary>Colours the button red, for the move that cannot be undone.</summary>
    [Parameter]
    public bool Destructive { get; set; } = true;

    /// <summary>Kept open, disabled and waiting, while what was confirmed runs.</summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>Asked when the button is pressed.</summary>
    [Parameter]
    public EventCallback OnConfirm { get; set; }

    /// <summary>Asked on every way out that is not the button — cancel it all.</summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>Any additional content — for instance a field of the question.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // On opening, focus follows into the dialog once it has rendered; an
        // update while open leaves it where the user put it.
        focusPending = IsOpen && (focusPending || !wasOpen);
        // The previous value is remembered so that only a closed-to-open change asks for focus. A
        // request not yet served survives further parameter updates while open.
        wasOpen = IsOpen;
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (focusPending)
        {
            // This is cleared before awaiting, so a render that lands during the focus call does
            // not focus again.
            focusPending = false;
            await cancelButton.FocusAsync();
        }
    }

    private Task Confirm() => OnConfirm.InvokeAsync();

    /// <summary>
    /// While Busy every way out is ignored, and the dialog stays until the caller clears Busy.
    /// </summary>
    private Task Cancel() => Busy ? Task.CompletedTask : OnCancel.InvokeAsync();

    private Task OnKeyDown(KeyboardEventArgs e) => e.Key == "Escape" ? Cancel() : Task.CompletedTask;
}
