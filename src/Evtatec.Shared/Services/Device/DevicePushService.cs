using Evtatec.Core.Contracts;
using Microsoft.AspNetCore.Components;

namespace Evtatec.Shared.Services.Device;

/// <summary>
/// Local toasts replacing server push. A permission prompt stands in for the
/// VAPID-bound subscription, and no service worker is involved.
/// </summary>
public sealed class DevicePushService(
    ILocalNotificationPlatform platform,
    DeviceNotifications notifications) : IPushService
{
    /// <summary>
    /// Any gesture is enough for the picker, including the Test button.
    /// </summary>
    public bool NeedsNativeButton => false;

    public Task<PushState> GetStateAsync() => platform.GetStateAsync();

    /// <summary>
    /// Any gesture is enough for the native picker, including the test button.
    /// </summary>
    public async Task<PushState> EnableAsync()
    {
        // The permission prompt is the enable step. Only Enabled builds the schedule at once; any
        // other state is returned unchanged.
        var state = await platform.RequestPermissionAsync();
        if (state == PushState.Enabled)
            await notifications.SyncAsync();
        return state;
    }

    public Task BindEnableButtonAsync(ElementReference button, Func<PushState, string?, Task> onChanged)
        // Never called while NeedsNativeButton is false.
        => Task.CompletedTask;

    public async Task<TestPushResponse> SendTestAsync()
    {
        await notifications.ShowTestAsync();
        // Always returns the same fixed response; an exception from ShowTestAsync reaches the
        // caller.
        return new TestPushResponse(1, 1);
    }
}
