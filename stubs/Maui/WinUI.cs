// Stand-in for WinUI and the Windows App SDK as the app's Windows files call them: the XAML
// application and its start, the window types, the dispatcher queue and single-instance activation.
// MauiWinUIApplication does MAUI's part at launch: it builds the MauiApp, runs the Windows OnLaunched
// handlers, creates the app's window and serves its BlazorWebView.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.UI.Xaml;

namespace Microsoft.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public sealed class ApplicationInitializationCallbackParams
    {
    }

    public class LaunchActivatedEventArgs(string arguments)
    {
        public string Arguments { get; } = arguments;
    }

    public class UnhandledExceptionEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception { get; } = exception;
    }

    public class Application
    {
        private static Application? current;

        protected Application()
        {
            current = this;
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception exception)
                {
                    UnhandledException?.Invoke(this, new UnhandledExceptionEventArgs(exception));
                }
            };
        }

        public event EventHandler<UnhandledExceptionEventArgs>? UnhandledException;

        /// <summary>Creates the app through <paramref name="callback"/>, launches it with the process's command line and runs until it stops.</summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            callback(new ApplicationInitializationCallbackParams());
            current!.OnLaunched(new LaunchActivatedEventArgs(string.Join(' ', Environment.GetCommandLineArgs().Skip(1))));
            Microsoft.Maui.MauiWinUIApplication.Running?.WaitForShutdown();
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }
    }

    public class Window
    {
        public Microsoft.UI.Windowing.AppWindow AppWindow { get; } = new();

        public void Activate()
        {
        }
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
    {
        internal static WebApplication? Running { get; private set; }

        public IServiceProvider Services { get; private set; } = default!;

        protected abstract MauiApp CreateMauiApp();

        /// <summary>What WinUI's XAML compiler generates from App.xaml; App.xaml declares nothing to load.</summary>
        protected void InitializeComponent()
        {
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            var app = CreateMauiApp();
            Services = app.Services;
            IPlatformApplication.Current = this;
            foreach (var launched in Services.GetRequiredService<LifecycleEventService>().Launched)
            {
                launched(this, args);
            }

            var window = Services.GetRequiredService<Microsoft.Maui.Controls.Application>().OpenWindow();
            if (window.Page is Microsoft.Maui.Controls.ContentPage { Content: BlazorWebView view })
            {
                Running = app.Web;
                BlazorWebViewServer.Serve(app.Web, view);
            }
        }
    }
}

namespace Microsoft.UI.Windowing
{
    public class AppWindowPresenter
    {
    }

    public enum OverlappedPresenterState
    {
        Maximized,
        Minimized,
        Restored,
    }

    public class OverlappedPresenter : AppWindowPresenter
    {
        public OverlappedPresenterState State { get; private set; } = OverlappedPresenterState.Restored;

        public void Restore() => State = OverlappedPresenterState.Restored;
    }

    public class AppWindow
    {
        public AppWindowPresenter Presenter { get; } = new OverlappedPresenter();
    }
}

namespace Microsoft.UI.Dispatching
{
    public delegate void DispatcherQueueHandler();

    /// <summary>Runs what is queued at once, on the caller's thread.</summary>
    public sealed class DispatcherQueue
    {
        public static DispatcherQueue GetForCurrentThread() => new();

        public bool TryEnqueue(DispatcherQueueHandler callback)
        {
            callback();
            return true;
        }
    }
}

namespace Windows.ApplicationModel.Activation
{
    public interface ILaunchActivatedEventArgs
    {
        string Arguments { get; }
    }

    public sealed class LaunchActivatedEventArgs(string arguments) : ILaunchActivatedEventArgs
    {
        public string Arguments { get; } = arguments;
    }
}

namespace Microsoft.Windows.AppLifecycle
{
    public sealed class AppActivationArguments(object? data)
    {
        public object? Data { get; } = data;
    }

    /// <summary>This process is the one instance: nothing is ever redirected to it or from it.</summary>
    public sealed class AppInstance
    {
        private static readonly AppInstance Current = new();

        public event EventHandler<AppActivationArguments>? Activated;

        public bool IsCurrent => true;

        public static AppInstance FindOrRegisterForKey(string key) => Current;

        public static AppInstance GetCurrent() => Current;

        public AppActivationArguments GetActivatedEventArgs() =>
            new(new global::Windows.ApplicationModel.Activation.LaunchActivatedEventArgs(Environment.CommandLine));

        public Task RedirectActivationToAsync(AppActivationArguments args)
        {
            Activated?.Invoke(this, args);
            return Task.CompletedTask;
        }
    }
}

namespace Evtatec.WinUI
{
    /// <summary>The entry point WinUI's XAML compiler generates for App.xaml.</summary>
    public static class Program
    {
        [STAThread]
        private static void Main() => Microsoft.UI.Xaml.Application.Start(_ => new App());
    }
}
