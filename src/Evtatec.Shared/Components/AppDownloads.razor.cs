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
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (!OperatingSystem.IsBrowser())
            return;

        if (Updates.Versions is not { } versions || versions.Android is null && versions.Windows is null)
            return;

        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", Plain ? "downloads downloads--plain" : "downloads card");
        __builder.AddAttribute(2, "aria-labelledby", Id + "-title");

        __builder.OpenElement(3, "h2");
        __builder.AddAttribute(4, "id", Id + "-title");
        __builder.AddAttribute(5, "class", "downloads__title");
        __builder.AddContent(6, L["Downloads_Title"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n");

        __builder.OpenElement(8, "p");
        __builder.AddAttribute(9, "class", "downloads__text");
        __builder.AddContent(10, L["Downloads_Text"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n");

        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "downloads__list");

        if (versions.Android is { } android)
            __builder.AddContent(14, Link(android, "Downloads_Android", "Downloads_AndroidHint"));

        if (versions.Windows is { } windows)
            __builder.AddContent(15, Link(windows, "Downloads_Windows", "Downloads_WindowsHint"));

        __builder.CloseElement();
        __builder.CloseElement();
    }

    private RenderFragment Link(AppRelease release, string label, string hint) => __builder2 =>
    {
        __builder2.OpenElement(16, "div");
        __builder2.AddAttribute(17, "class", "download");

        __builder2.OpenElement(18, "a");
        __builder2.AddAttribute(19, "class", "btn btn-secondary download__button");
        __builder2.AddAttribute(20, "href", release.DownloadUrl);
        __builder2.AddAttribute(21, "download");
        __builder2.OpenComponent<Icon>(22);
        __builder2.AddComponentParameter(23, "Name", "download");
        __builder2.AddComponentParameter(24, "Size", 18);
        __builder2.CloseComponent();
        __builder2.AddContent(25, L[label]);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(26, "\n");

        __builder2.OpenElement(27, "span");
        __builder2.AddAttribute(28, "class", "download__meta");
        __builder2.AddContent(29, L["Downloads_Meta", release.Version, release.Build, Megabytes(release.Size)]);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(30, "\n");

        __builder2.OpenElement(31, "span");
        __builder2.AddAttribute(32, "class", "download__hint");
        __builder2.AddContent(33, L[hint]);
        __builder2.CloseElement();

        __builder2.CloseElement();
    };

    /// <summary>The size, rounded to whole megabytes and at least one; a dash when unknown.</summary>
    private static string Megabytes(long? bytes) =>
        bytes is { } size ? Math.Max(1, (int)Math.Round(size / 1048576.0)).ToString(System.Globalization.CultureInfo.CurrentCulture) : "–";

    /// <inheritdoc />
    protected override void OnInitialized() => Updates.Changed += OnChanged;

    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    /// <inheritdoc />
    public void Dispose() => Updates.Changed -= OnChanged;
}
