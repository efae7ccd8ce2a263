using Evtatec.Core.Diagnostics;
using Evtatec.Core.Notifications;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using NodaTime;

namespace Evtatec.Shared.Services.Device;

/// <summary>
/// Keeps the local toasts planned from the device's own event store and
/// notification settings.
/// </summary>
public sealed class DeviceNotifications(
    DeviceEventStore store,
    DeviceNotificationSettings settings,
    ILocalNotificationPlatform platform,
    IClock clock,
    IDateTimeZoneProvider zones,
    ILogger<DeviceNotifications> logger)
{
    /// <summary>
    /// One replan at a time, so a change arriving mid-replan waits and then plans again from
    /// current data instead of overlapping ScheduleAsync calls.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private bool started;

    /// <summary>
    /// Local rows and local settings each replan on their own.
    /// </summary>
    public void Start()
    {
        // Handlers are attached only once; a second call would double every replan.
        if (started)
            return;
        started = true;

        store.Changed += OnChanged;
        settings.Changed += OnChanged;
    }

    /// <summary>
    /// Replans the toasts and logs anything that cannot be scheduled.
    /// </summary>
    public async Task SyncAsync()
    {
        await gate.WaitAsync();
        try
        {
            // Without permission nothing is planned; the gate is still released by finally.
            if (await platform.GetStateAsync() != PushState.Enabled)
                return;

            var events = await store.GetEventsAsync();
            var options = await settings.GetOptionsAsync();
            var plan = NotificationPlanner.Plan(
                events, options, zones, clock.GetCurrentInstant(), platform.MaxScheduled);
            await platform.ScheduleAsync(plan);
        }
        catch (Exception exception)
        {
            // Logged rather than thrown because OnChanged discards the task, so an exception would
            // go unobserved.
            logger.LogWarning(exception, "Notifications could not be scheduled.");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The 'Test notification' button.
    /// </summary>
    public async Task ShowTestAsync()
    {
        // The single shown toast does not reschedule the alert chain.
        var options = await settings.GetOptionsAsync();
        await platform.ShowAsync(NotificationTexts.Test(options.Language));
    }

    /// <summary>
    /// Event handlers return void, and SyncAsync catches its own failures.
    /// </summary>
    private void OnChanged() => _ = SyncAsync();
}
