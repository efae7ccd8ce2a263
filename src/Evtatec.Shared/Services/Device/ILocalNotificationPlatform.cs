using Evtatec.Core.Notifications;

namespace Evtatec.Shared.Services.Device;

/// <summary>The platform's own notifications, planned and shown on the device.</summary>
public interface ILocalNotificationPlatform
{
    /// <summary>How many notifications the platform keeps scheduled at once.</summary>
    int MaxScheduled { get; }

    /// <summary>
    /// Reads the current state; RequestPermissionAsync is the call that asks for permission.
    /// </summary>
    Task<PushState> GetStateAsync();

    /// <summary>
    /// Returns the state after asking, which may still be Denied.
    /// </summary>
    Task<PushState> RequestPermissionAsync();

    /// <summary>Replaces everything scheduled before with <paramref name="plan"/>.</summary>
    Task ScheduleAsync(IReadOnlyList<PlannedNotification> plan);

    /// <summary>Shows one notification now.</summary>
    Task ShowAsync(NotificationContent content);
}
