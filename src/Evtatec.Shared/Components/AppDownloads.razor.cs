using Evtatec.Core.Contracts;
using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

/// <summary>
/// Links to the latest native builds.
/// </summary>
/// <remarks>
/// Shown only in the browser, and only once the update check knows of at least
/// one build: version, build number, size and a link to download it.
/// </remarks>
public class AppDownloads : ComponentBase, IDisposable
{
    /// <summary>The prefix of the heading's id, which labels the section.</summary>
    [Parameter]
    public string Id { get; set; } = "downloads";

    /// <summary>
    /// Shows it without the card around it.
    /// Set where something else, such as the About page, already frames it.
    /// </summary>
    [Parameter]
    public bool Plain { get; set; }

    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = null!;

    [Inject]
    private UpdateMonitor Updates { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Outside the browser nothing renders, whatever the update check knows.
        if (!OperatingSystem.IsBrowser())
            return;

        // Versions is null until the update check has answered. With neither build known, the
        // whole section is left out, heading included, rather than shown empty.
        if (Updates.Versions is not { } versions || versions.Android is null && versions.Windows is null)
            return;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", Plain ? "downloads downloads--plain" : "downloads card");
        // The label points at the heading's id, built from the same prefix, so two instances with
        // different Id values keep separate labels.
        builder.AddAttribute(2, "aria-labelledby", Id + "-title");

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "id", Id + "-title");
        builder.AddAttribute(5, "class", "downloads__title");
        builder.AddContent(6, L["Downloads_Title"]);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");

        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "downloads__text");
        builder.AddContent(10, L["Downloads_Text"]);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "downloads__list");

        if (versions.Android is { } android)
            builder.AddContent(14, Link(android, "Downloads_Android", "Downloads_AndroidHint"));

        if (versions.Windows is { } windows)
            builder.AddContent(15, Link(windows, "Downloads_Windows", "Downloads_WindowsHint"));

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each platform's entry is its own fragment with its own builder, so its sequence numbers are
    /// counted apart from the caller's.
    /// </summary>
    private RenderFragment Link(AppRelease release, string label, string hint) => builder =>
    {
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "download");

        builder.OpenElement(18, "a");
        builder.AddAttribute(19, "class", "btn btn-secondary download__button");
        builder.AddAttribute(20, "href", release.DownloadUrl);
        // A bare download attribute asks the browser to save the file instead of navigating to it.
        builder.AddAttribute(21, "download");
        builder.OpenComponent<Icon>(22);
        builder.AddComponentParameter(23, "Name", "download");
        builder.AddComponentParameter(24, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(25, L[label]);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");

        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "download__meta");
        builder.AddContent(29, L["Downloads_Meta", release.Version, release.Build, Megabytes(release.Size)]);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n");

        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "download__hint");
        builder.AddContent(33, L[hint]);
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>The size, rounded to whole megabytes and at least one; a dash when unknown.</summary>
    private static string Megabytes(long? bytes) =>
        bytes is { } size ? Math.Max(1, (int)Math.Round(size / 1048576.0)).ToString(System.Globalization.CultureInfo.CurrentCulture) : "–";

    /// <inheritdoc />
    protected override void OnInitialized() => Updates.Changed += OnChanged;

    /// <summary>
    /// Changed may be raised off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync. The returned task is deliberately discarded.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    /// <inheritdoc />
    public void Dispose() => Updates.Changed -= OnChanged;
}
