/*
 * Builds the app shell: the header, the routed page Body inside an ErrorBoundary, the update
 * dialog and the framework's fallback error banner. When Mode.UsesAccount is set, the Body is
 * wrapped in an AuthorizeView that shows a login screen or a loading state instead. The component
 * keeps ErrorReporter.Page in step with the current path and carries out navigations queued in
 * NavigationRequests. After the first render it starts the update monitor and loads saved
 * preferences.
 */
using Evtatec.Shared.Components;
using Evtatec.Shared.Diagnostics;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Evtatec.Shared.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject]
    private ILogger<MainLayout> Logger { get; set; } = default!;
    [Inject]
    private ErrorReporter Errors { get; set; } = default!;
    [Inject]
    private AppMode Mode { get; set; } = default!;
    [Inject]
    private UpdateMonitor Updates { get; set; } = default!;
    [Inject]
    private AppPreferences Preferences { get; set; } = default!;
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;
    [Inject]
    private NavigationRequests NavigationRequests { get; set; } = default!;
    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;
    /// <summary>
    /// Captured at sequence 24 and used both by the retry button and by OnParametersSet to clear a
    /// caught error.
    /// </summary>
    private ErrorBoundary? errorBoundary;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-shell");
        builder.OpenComponent<NavHeader>(3);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n    ");
        builder.OpenElement(5, "main");
        builder.AddAttribute(6, "class", "app-main");
        builder.OpenComponent<ErrorBoundary>(8);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            // The choice is made on each render of the boundary's content. Without account mode
            // the Body renders directly, with no authorization check.
            if (Mode.UsesAccount)
            {
                content.OpenComponent<AuthorizeView>(10);
                content.AddAttribute(11, "Authorized", (RenderFragment<AuthenticationState>)(state => view => view.AddContent(12, Body)));
                content.AddAttribute(13, "NotAuthorized", (RenderFragment<AuthenticationState>)(state => view =>
                {
                    view.OpenComponent<LoginScreen>(14);
                    view.CloseComponent();
                }));
                content.AddAttribute(15, "Authorizing", (RenderFragment)(view =>
                {
                    view.OpenComponent<StateViews>(16);
                    view.AddComponentParameter(17, "Kind", "loading");
                    view.CloseComponent();
                }));
                content.CloseComponent();
                return;
            }
            content.AddContent(18, Body);
        }));
        builder.AddAttribute(19, "ErrorContent", (RenderFragment<Exception>)(exception => content =>
        {
            content.OpenComponent<StateViews>(20);
            content.AddComponentParameter(21, "Kind", "error");
            content.AddComponentParameter(22, "Message", L["Error_Unhandled"].Value);
            // Recover clears the boundary's error state and renders ChildContent again, so the
            // page gets a fresh attempt.
            content.AddComponentParameter(23, "OnRetry", EventCallback.Factory.Create(this, () => { errorBoundary?.Recover(); }));
            content.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(24, value => errorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n\r\n");
        builder.OpenComponent<UpdateDialog>(26);
        builder.CloseComponent();
        builder.AddMarkupContent(27, "\r\n\r\n");
        builder.OpenElement(28, "div");
        // The framework's script looks for this id to reveal the banner after an unhandled error.
        // The link's href "." reloads from the app's base.
        builder.AddAttribute(29, "id", "blazor-error-ui");
        builder.AddAttribute(30, "data-nosnippet");
        builder.AddContent(32, L["Error_Unhandled"].Value);
        builder.AddMarkupContent(33, "\r\n    ");
        builder.OpenElement(34, "a");
        builder.AddAttribute(35, "href", ".");
        builder.AddAttribute(36, "class", "reload");
        builder.AddContent(38, L["Error_Reload"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n    ");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "dismiss");
        builder.AddAttribute(42, "role", "button");
        builder.AddAttribute(43, "aria-label", L["Error_Dismiss"].Value);
        builder.OpenComponent<Icon>(45);
        builder.AddComponentParameter(46, "Name", "x");
        builder.AddComponentParameter(47, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        NavigationRequests.Requested += OnNavigationRequested;
        Navigation.LocationChanged += OnLocationChanged;
        // Seeded here because LocationChanged fires only for later navigations, not for the page
        // the app opened on.
        Errors.Page = CurrentPage();

        // A navigation can already be pending when a page loads from a
        // notification: the click wakes the app and fires the request
        // between first render and this component's initialisation.
        OnNavigationRequested();
    }

    /// <summary>
    /// A layout gets new parameters when its Body changes on navigation. Recovering then means an
    /// error on one page does not keep the next page hidden.
    /// </summary>
    protected override void OnParametersSet() => errorBoundary?.Recover();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Both steps run once per layout instance. A failed preference load is only logged, and
        // the app keeps whatever appearance it already has.
        if (firstRender)
        {
            Updates.Start();
            try
            {
                await Preferences.LoadAsync();
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Could not load the saved appearance.");
            }
        }
    }

    /// <summary>
    /// Strips query and fragment and adds a leading slash. For example, the base-relative
    /// "event/5?tab=2#notes" splits to "event/5" and yields "/event/5"; the app root yields "".
    /// </summary>
    private string CurrentPage() =>
        "/" + Navigation.ToBaseRelativePath(Navigation.Uri).Split(['?', '#'])[0];

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        => Errors.Page = CurrentPage();

    /// <summary>
    /// Runs on the renderer's context because Requested may be raised from elsewhere. A null target
    /// means there is nothing to navigate to.
    /// </summary>
    private void OnNavigationRequested()
        => _ = InvokeAsync(() =>
        {
            var target = NavigationRequests.TakePending();
            if (target is not null)
            {
                // Trimming the slash makes the target relative, so NavigationManager resolves it
                // against the base URI instead of the host root. forceLoad false keeps this an
                // in-app navigation.
                Navigation.NavigateTo(target.TrimStart('/'), forceLoad: false);
            }
        });

    /// <summary>
    /// Detaches both handlers so the services stop calling into a disposed layout.
    /// </summary>
    public void Dispose()
    {
        NavigationRequests.Requested -= OnNavigationRequested;
        Navigation.LocationChanged -= OnLocationChanged;
    }
}
