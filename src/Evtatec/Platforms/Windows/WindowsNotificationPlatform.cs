using System.Security;
using System.Text.RegularExpressions;
using Evtatec.Core.Notifications;
using Evtatec.Shared.Services;
using Evtatec.Shared.Services.Device;
using Microsoft.Windows.AppNotifications;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Evtatec.WinUI;

/// <summary>Windows toast notifications: scheduled for the planned alerts, shown at once for a test.</summary>
public sealed class WindowsNotificationPlatform : ILocalNotificationPlatform
{
    // The launch argument of a toast: "url=" and the escaped in-app path it opens.
    private const string UrlArgument = "url=";
    /// <summary>
    /// Accepts url= at the start or after whitespace, a quote or a separator, so a whole command
    /// line such as "Evtatec.exe url=%2Fevent%2F1" also yields the path. The value ends at
    /// whitespace, a quote, &amp; or ;.
    /// </summary>
    private static readonly Regex LaunchArgument = new(@"(?:^|[\s""':;&])url=([^\s""'&;]+)");

    /// <summary>Windows keeps a limited schedule per app; this covers the weeks ahead.</summary>
    public int MaxScheduled => 64;

    /// <summary>Registers the app so that a click on one of its notifications activates it.</summary>
    public static void Register() => AppNotificationManager.Default.Register();

    /// <summary>The in-app path that a launch argument or a command line carries; null when there is none.</summary>
    public static string? PathFromArguments(string? arguments)
    {
        Match? match = arguments is null ? null : LaunchArgument.Match(arguments);
        // The path was data-escaped when the toast was built, so it is unescaped here.
        return match is { Success: true } ? Uri.UnescapeDataString(match.Groups[1].Value) : null;
    }

    /// <inheritdoc />
    public Task<PushState> GetStateAsync() =>
        Task.FromResult(ToastNotificationManager.CreateToastNotifier().Setting == NotificationSetting.Enabled ? PushState.Enabled : PushState.Denied);

    /// <summary>Windows asks no permission: the user switches notifications off in the system settings.</summary>
    public Task<PushState> RequestPermissionAsync() => GetStateAsync();

    /// <inheritdoc />
    public Task ScheduleAsync(IReadOnlyList<PlannedNotification> plan)
    {
        ToastNotifier notifier = ToastNotificationManager.CreateToastNotifier();
        // The app's whole schedule is cleared first, so afterwards it holds exactly this plan.
        foreach (ScheduledToastNotification scheduled in notifier.GetScheduledToastNotifications())
        {
            notifier.RemoveFromSchedule(scheduled);
        }

        // Entries beyond MaxScheduled are dropped, so the plan's order decides which ones are
        // kept.
        foreach (PlannedNotification planned in plan.Take(MaxScheduled))
        {
            notifier.AddToSchedule(new ScheduledToastNotification(Toast(planned.Content), planned.At.ToDateTimeOffset()));
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ShowAsync(NotificationContent content)
    {
        ToastNotificationManager.CreateToastNotifier().Show(new ToastNotification(Toast(content)));
        return Task.CompletedTask;
    }

    private static XmlDocument Toast(NotificationContent content)
    {
        XmlDocument xml = new();
        // Data-escaping the url leaves no whitespace, quote, & or ; to end the launch match early.
        // SecurityElement.Escape keeps every value from breaking the XML.
        xml.LoadXml($"""<toast launch="{SecurityElement.Escape(UrlArgument + Uri.EscapeDataString(content.Url))}"><visual><binding template="ToastGeneric"><text>{SecurityElement.Escape(content.Title)}</text><text>{SecurityElement.Escape(content.Body)}</text></binding></visual></toast>""");
        return xml;
    }
}
