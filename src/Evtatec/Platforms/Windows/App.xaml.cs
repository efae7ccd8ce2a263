/*
 * Keeps the Windows app to one running instance. A later launch hands its activation to the
 * registered first instance and then ends itself. The first instance restores its window and
 * queues any path found in the launch arguments. Paths reach screens only through the
 * NavigationRequests service, taken from the app's service provider.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.Activation;
using Microsoft.Windows.AppLifecycle;
using Evtatec.Services;
using Evtatec.Shared.Services;

namespace Evtatec.WinUI;

/// <summary>Application activation and single-instance behavior.</summary>
public partial class App : MauiWinUIApplication
{
    // Key under which the running single instance is registered.
    private const string InstanceKey = "Evtatec";
    private DispatcherQueue? dispatcher;

    /// <summary>Initialize.</summary>
    public App() => this.InitializeComponent();

    /// <inheritdoc />
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    /// <inheritdoc />
    protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        AppInstance mainInstance = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!mainInstance.IsCurrent)
        {
            // The redirect is awaited before the process is killed, so the activation is handed
            // over before this instance ends.
            await mainInstance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs());
            Process.GetCurrentProcess().Kill();
            return;
        }

        // Captured on the UI thread so redirected activations can marshal window work back to it.
        this.dispatcher = DispatcherQueue.GetForCurrentThread();
        // Only the first instance subscribes, because secondary instances exit above.
        mainInstance.Activated += this.OnRedirected;
        try
        {
            WindowsNotificationPlatform.Register();
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException or InvalidOperationException)
        {
            // The application still starts when notifications cannot be registered.
        }
        // The base launch runs before Open so the MAUI services exist when the startup path is
        // requested.
        base.OnLaunched(args);
        Open(WindowsNotificationPlatform.PathFromArguments(Environment.CommandLine));
    }

    private void OnRedirected(object? sender, AppActivationArguments args)
    {
        // Only launch activations carry arguments. Other kinds give a null path, which Open
        // ignores, but the window is still brought forward.
        string? path = args.Data is ILaunchActivatedEventArgs launch ? WindowsNotificationPlatform.PathFromArguments(launch.Arguments) : null;
        this.dispatcher?.TryEnqueue(() =>
        {
            BringToFront();
            Open(path);
        });
    }

    private static void BringToFront()
    {
        if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView is Microsoft.UI.Xaml.Window window)
        {
            // A minimized window is restored first so that activating it makes it visible.
            if (window.AppWindow.Presenter is OverlappedPresenter presenter && presenter.State == OverlappedPresenterState.Minimized)
            {
                presenter.Restore();
            }

            window.Activate();
        }
    }

    /// <summary>Queue the notification path for the first client screen that reads it.</summary>
    /// <param name="path">Internal path selected by the notification.</param>
    private static void Open(string? path)
    {
        if (path != null)
        {
            IPlatformApplication? application = IPlatformApplication.Current;
            // Without a platform application there is no service provider, so the path is dropped.
            if (application == null)
            {
                return;
            }

            NavigationRequests? requests = application.Services.GetService<NavigationRequests>();
            requests?.Request(path);
        }
    }
}
