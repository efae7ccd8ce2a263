// Stand-in for MAUI's app hosting (MauiApp, its builder, fonts, lifecycle events, the BlazorWebView
// services): the builder is an ASP.NET Core WebApplicationBuilder, so the services the app registers
// are the ones its Blazor components get when the web view is served.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.LifecycleEvents;

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp
    {
        internal MauiApp(WebApplication web) => Web = web;

        internal WebApplication Web { get; }

        public IServiceProvider Services => Web.Services;

        public static MauiAppBuilder CreateBuilder() => new();
    }

    public sealed class MauiAppBuilder
    {
        private readonly WebApplicationBuilder web = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Environment.GetCommandLineArgs().Skip(1).ToArray(),
            ApplicationName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });

        internal MauiAppBuilder()
        {
            // Serves the libraries' _content files and the app's wwwroot from where the build left them.
            web.WebHost.UseStaticWebAssets();
            Services.AddSingleton(Lifecycle);
        }

        public IServiceCollection Services => web.Services;

        internal LifecycleEventService Lifecycle { get; } = new();

        public MauiApp Build() => new(web.Build());
    }

    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    public static class MauiAppBuilderExtensions
    {
        /// <summary>A browser draws the window here, with its own fonts: the names are only kept.</summary>
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection> configure)
        {
            var fonts = new FontCollection();
            configure(fonts);
            builder.Services.AddSingleton<IFontCollection>(fonts);
            return builder;
        }

        public static MauiAppBuilder ConfigureLifecycleEvents(this MauiAppBuilder builder, Action<ILifecycleBuilder> configure)
        {
            configure(builder.Lifecycle);
            return builder;
        }

        private sealed class FontCollection : IFontCollection
        {
            private readonly Dictionary<string, string> fonts = [];

            public IFontCollection AddFont(string filename, string? alias = null)
            {
                fonts[alias ?? filename] = filename;
                return this;
            }
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder)
            where TApp : Application
        {
            builder.Services.AddSingleton<Application, TApp>();
            return builder;
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public interface ILifecycleBuilder
    {
    }

    public interface IWindowsLifecycleBuilder
    {
        IWindowsLifecycleBuilder OnLaunched(WindowsLifecycle.OnLaunched handler);
    }

    public static class WindowsLifecycle
    {
        public delegate void OnLaunched(Microsoft.UI.Xaml.Application application, Microsoft.UI.Xaml.LaunchActivatedEventArgs args);
    }

    public static class WindowsLifecycleExtensions
    {
        public static ILifecycleBuilder AddWindows(this ILifecycleBuilder builder, Action<IWindowsLifecycleBuilder> configure)
        {
            configure((LifecycleEventService)builder);
            return builder;
        }
    }

    /// <summary>The lifecycle handlers the app registered, run by the host at its events.</summary>
    internal sealed class LifecycleEventService : ILifecycleBuilder, IWindowsLifecycleBuilder
    {
        public List<WindowsLifecycle.OnLaunched> Launched { get; } = [];

        public IWindowsLifecycleBuilder OnLaunched(WindowsLifecycle.OnLaunched handler)
        {
            Launched.Add(handler);
            return this;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>The web view's components run as interactive server components at their selectors.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            // The circuit pause on eviction asks for the component state services.
            services.AddRazorComponents();
            services.AddServerSideBlazor(options =>
            {
                foreach (var component in BlazorWebViewServer.Served)
                {
                    options.RootComponents.RegisterForJavaScript(component.ComponentType!, component.Selector!);
                }
            });
            return services;
        }
    }
}

namespace Microsoft.Maui
{
    public interface IPlatformApplication
    {
        static IPlatformApplication? Current { get; set; }

        IServiceProvider Services { get; }
    }

    public interface IActivationState
    {
    }

    public interface IElementHandler
    {
        object? PlatformView { get; }
    }
}
