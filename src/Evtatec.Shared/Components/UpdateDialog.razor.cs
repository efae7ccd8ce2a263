using Evtatec.Shared.Localization;
using Evtatec.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

/// <summary>
/// Explains a pending update and applies it when the user agrees, so nothing installs behind anyone's back.
/// </summary>
public partial class UpdateDialog : ComponentBase, IDisposable
{
    /// <summary>Whether an install is in progress.</summary>
    private bool installing;

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private UpdateMonitor Updates { get; set; } = default!;

    /// <summary>Subscribes to report updates.</summary>
    protected override void OnInitialized() => Updates.Changed += OnChanged;

    /// <summary>Redraws when an update report changes.</summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>Installs and reloads while the dialog says what is happening.</summary>
    private async Task InstallAsync()
    {
        // Set before the await so the render during the install shows progress. The finally block
        // clears it even when the install throws.
        installing = true;
        try
        {
            await Updates.InstallAsync();
        }
        finally
        {
            installing = false;
        }

        // Reached only when the install returns normally. If it throws, the exception propagates
        // and the pending report is not dismissed.
        Updates.Dismiss();
    }

    /// <summary>Unsubscribes from report updates.</summary>
    public void Dispose() => Updates.Changed -= OnChanged;
}
