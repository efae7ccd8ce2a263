/*
 * Renders a modal dialog only while IsOpen is true. It shows the running version, an update notice
 * or an up-to-date line, and the AppDownloads component. OnParametersSet compares IsOpen with
 * wasOpen to catch open and close transitions. Opening queues focus for the close button,
 * suppresses the update monitor's prompt and starts a check that is not awaited; closing lifts the
 * suppression. Results arrive through the monitor's Changed event, which this component subscribes
 * to on initialisation and drops in Dispose. Closing itself belongs to the parent, through
 * OnClose.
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
/// The "About" dialog: which version the user is running and the app
/// downloads. When a newer release is available it presents the update
/// itself.
/// </summary>
public class AboutDialog : ComponentBase, IDisposable
{
    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject]
    private UpdateMonitor Updates { get; set; } = default!;
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Filled in by the element reference capture on each render of the close button and read only
    /// in OnAfterRenderAsync, once the element exists in the DOM.
    /// </summary>
    private ElementReference closeButton;
    /// <summary>
    /// Set on the transition to open, so exactly one following render moves focus; later re-renders
    /// while open leave focus where the user put it.
    /// </summary>
    private bool focusPending;
    private bool installing;
    /// <summary>
    /// IsOpen as of the previous parameter set. Without it every parent re-render with IsOpen still
    /// true would suppress the prompt and start a new update check again.
    /// </summary>
    private bool wasOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A closed dialog renders nothing, so closeButton refers to no live element until the next
        // open render.
        if (!IsOpen)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-backdrop");
        // The backdrop closes on click. The inner dialog stops click propagation (sequence 8), so
        // clicks inside the panel never reach this handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dialog about");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "about-title");
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        // Key presses from focused children bubble up to here. Focusing the close button on open
        // puts focus inside the dialog, so Escape works at once.
        builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "icon-btn dialog__close");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(14, "aria-label", L["Common_Close"].Value);
        builder.AddAttribute(15, "title", L["Common_Close"].Value);
        builder.AddElementReferenceCapture(16, value => closeButton = value);
        builder.OpenComponent<Icon>(17);
        builder.AddComponentParameter(18, "Name", "x");
        builder.AddComponentParameter(19, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n            ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "about__head");
        builder.OpenComponent<BrandMark>(23);
        builder.AddComponentParameter(24, "Size", "md");
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\r\n                ");
        builder.OpenElement(26, "div");
        builder.AddMarkupContent(27, "<h2 id=\"about-title\" class=\"about__title\">Evtatec</h2>\r\n                    ");
        builder.OpenElement(28, "p");
        builder.AddAttribute(29, "class", "about__version");
        builder.AddContent(30, L["About_Version", UpdateMonitor.Current.Number, UpdateMonitor.Current.Build].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Three outcomes. A release is available: show the notice with an install button. No
        // release but Versions is set: show "up to date". Versions is still null: show no status
        // line at all.
        AppRelease? release = Updates.Available;
        if (release is not null)
        {
            // Each branch uses its own sequence range, 31–41 and 42–47, so the renderer can tell
            // the two alternatives apart when diffing.
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "notice notice--info about__update");
            builder.OpenElement(33, "p");
            builder.AddContent(34, L["Update_Text", release.Version, release.Build, UpdateMonitor.Current.Number, UpdateMonitor.Current.Build].Value);
            builder.CloseElement();
            builder.AddMarkupContent(35, "\r\n                    ");
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "class", "btn btn-primary btn-small");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallAsync));
            // Disabled while an install runs, so a second click cannot start another install
            // before the first one finishes.
            builder.AddAttribute(40, "disabled", installing);
            builder.AddContent(41, installing ? L["Update_Installing"].Value : L["Update_Install"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Updates.Versions is not null)
        {
            builder.OpenElement(42, "p");
            builder.AddAttribute(43, "class", "about__status");
            builder.OpenComponent<Icon>(44);
            builder.AddComponentParameter(45, "Name", "check");
            builder.AddComponentParameter(46, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(47, L["About_UpToDate"].Value);
            builder.CloseElement();
        }

        builder.OpenComponent<AppDownloads>(48);
        builder.AddComponentParameter(49, "Id", "about-downloads");
        builder.AddComponentParameter(50, "Plain", true);
        builder.CloseComponent();
        builder.AddMarkupContent(51, "\r\n\r\n            ");
        builder.OpenElement(52, "p");
        builder.AddAttribute(53, "class", "about__legal");
        // The year comes from the local clock on every render.
        builder.AddContent(54, L["About_Copyright", DateTime.Now.Year].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized() => Updates.Changed += OnChanged;

    protected override void OnParametersSet()
    {
        if (IsOpen && !wasOpen)
        {
            // Opening is the natural moment to look for updates: the view
            // already on screen must not be replaced behind the dialog mid-
            // reading.
            focusPending = true;
            // Suppression lasts until the dialog closes, and the check runs without being awaited.
            // Its outcome reaches this view through Changed → OnChanged.
            Updates.SuppressPrompt(true);
            _ = Updates.CheckAsync();
        }
        else if (!IsOpen && wasOpen)
        {
            Updates.SuppressPrompt(false);
        }
        wasOpen = IsOpen;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (focusPending && IsOpen)
        {
            focusPending = false;
            // Focus runs after render because the button exists in the DOM only then. The flag is
            // cleared first, so later renders skip this step.
            await closeButton.FocusAsync();
        }
    }

    /// <summary>
    /// Changed may be raised outside the renderer's context. InvokeAsync marshals StateHasChanged
    /// back onto it.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private Task Close() => OnClose.InvokeAsync();

    private Task OnKeyDown(KeyboardEventArgs e)
        => e.Key == "Escape" ? Close() : Task.CompletedTask;

    private async Task InstallAsync()
    {
        // The event callback re-renders at the first await, which shows the disabled "installing"
        // state. The finally block resets the flag even if the install throws, and the re-render
        // after the handler completes restores the button.
        installing = true;
        try
        {
            await Updates.InstallAsync();
        }
        finally
        {
            installing = false;
        }
    }

    /// <summary>
    /// Pairs with the subscription in OnInitialized, so the monitor drops its reference to a
    /// disposed dialog.
    /// </summary>
    public void Dispose() => Updates.Changed -= OnChanged;
}
