using Evtatec.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

/// <summary>Shared rendering for asynchronous states: useful loading, actionable errors, and retryable failures.</summary>
public partial class StateViews : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    /// <summary>
    /// EditorRequired only warns at design time, so a caller that omits Kind still gets the loading
    /// state.
    /// </summary>
    [Parameter] [EditorRequired] public string Kind { get; set; } = "loading";
    [Parameter] public string? Message { get; set; }
    [Parameter] public EventCallback OnRetry { get; set; }
}
