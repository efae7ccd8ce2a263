using Evtatec.Services;
using Evtatec.Shared.Services;
using Evtatec.Shared.Services.Device;
using Evtatec.Shared.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Microsoft.Maui.LifecycleEvents;

namespace Evtatec;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp() {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>()
            .ConfigureFonts(fonts => {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            })
            .ConfigureLifecycleEvents(events => {
#if WINDOWS
                events.AddWindows(windows =>
                    windows.OnLaunched((application, _) => {
                        application.UnhandledException += (_, e) =>
                            IPlatformApplication.Current?.Services
                                .GetService<ErrorReporter>()?.ReportCrash(e.Exception);
                    }));
#endif
            });

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddLocalization();
        builder.Services.AddSingleton<NodaTime.IClock>(NodaTime.SystemClock.Instance);
        builder.Services.AddSingleton<NodaTime.IDateTimeZoneProvider>(NodaTime.DateTimeZoneProviders.Tzdb);
        builder.Services.AddSingleton<TickService>();
        builder.Services.AddSingleton<NavigationRequests>();
        builder.Services.AddSingleton<IPreferenceStorage, MauiPreferenceStorage>();
        builder.Services.AddSingleton<IFileSaver, ShareFileSaver>();
        builder.Services.AddSingleton<IFileOpener, MauiFileOpener>();

        builder.Services.AddScoped<AppPreferences>();
        builder.Services.AddErrorReporting(
            AppConfig.ApiBaseUrl,
            DescribeDevice,
            new FileErrorReportStore());

        // The display culture is chosen when the app starts, so apply the saved choice before
        // the Blazor web view resolves its dictionary.
        AppPreferences.ApplyCulture(Microsoft.Maui.Storage.Preferences.Default.Get<string?>(AppPreferences.LanguageKey, null));

        // Everything is local on this build.
        builder.Services.AddSingleton(AppMode.Device);

        // The event collection lives in a JSON file in the device's data directory, so it
        // survives restarts and is the same regardless of which screen loads it first.
        builder.Services.AddSingleton(sp => new DeviceEventStore(
            Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "evtatec-events.json"),
            sp.GetRequiredService<NodaTime.IClock>(),
            sp.GetRequiredService<NodaTime.IDateTimeZoneProvider>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DeviceEventStore>>()));
        builder.Services.AddSingleton<IEventStore>(sp => sp.GetRequiredService<DeviceEventStore>());
        builder.Services.AddSingleton<DeviceNotificationSettings>();
        builder.Services.AddScoped<IProfileStore, DeviceProfileStore>();
        builder.Services.AddSingleton<DeviceNotifications>();
        builder.Services.AddSingleton<IPushService, DevicePushService>();
#if WINDOWS
        builder.Services.AddSingleton<ILocalNotificationPlatform, Evtatec.WinUI.WindowsNotificationPlatform>();
#else
        builder.Services.AddSingleton<ILocalNotificationPlatform, AndroidNotificationPlatform>();
#endif

        builder.Services.AddSingleton(new ReleaseClient(new HttpClient { BaseAddress = AppConfig.ApiBaseUrl }));
        builder.Services.AddSingleton<IAppUpdater, MauiAppUpdater>();
        builder.Services.AddSingleton<UpdateMonitor>();

        var app = builder.Build();

        // Start monitoring for crashes from the moment the app comes up.
        app.Services.GetRequiredService<ErrorReporter>().Start();

        // Replan the notifications on every change, and once now.
        var notifications = app.Services.GetRequiredService<DeviceNotifications>();
        notifications.Start();
        _ = notifications.SyncAsync();

        return app;
    }

    /// <summary>Captures what is known about this device, for inclusion in a problem report.</summary>
    private static ClientDescription DescribeDevice() {
        var device = Microsoft.Maui.Devices.DeviceInfo.Current;

        var operatingSystem =
            OperatingSystem.IsAndroid() ? "Android" :
            OperatingSystem.IsIOS() ? "iOS" :
            OperatingSystem.IsWindows() ? "Windows" :
            device.Platform.ToString();

        return new ClientDescription(operatingSystem, device.VersionString, $"{device.Manufacturer} {device.Model}".Trim());
    }
}
