// Stand-in for MAUI's controls that the app uses (Application, Window, ContentPage) and its BlazorWebView,
// which ASP.NET Core serves to a browser (BlazorWebViewServer).
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Microsoft.Maui.Controls
{
    public abstract class Application
    {
        private readonly List<Window> windows = [];

        protected Application() => Current = this;

        public static Application? Current { get; private set; }

        public IReadOnlyList<Window> Windows => windows;

        protected abstract Window CreateWindow(IActivationState? activationState);

        internal Window OpenWindow()
        {
            var window = CreateWindow(null);
            windows.Add(window);
            return window;
        }
    }

    public class Page
    {
    }

    public class ContentPage : Page
    {
        public object? Content { get; set; }
    }

    public class Window(Page page)
    {
        public Page Page { get; } = page;

        /// <summary>No native window here: a browser shows the page.</summary>
        public IElementHandler? Handler => null;
    }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class RootComponent
    {
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }
    }

    public class BlazorWebView
    {
        public string? HostPage { get; set; }

        public List<RootComponent> RootComponents { get; } = [];
    }

    /// <summary>Serves a BlazorWebView: its host page unchanged, the static web assets, and its root components.</summary>
    internal static class BlazorWebViewServer
    {
        public static List<RootComponent> Served { get; } = [];

        public static void Serve(WebApplication web, BlazorWebView view)
        {
            Served.AddRange(view.RootComponents);
            var hostPage = Path.GetRelativePath("wwwroot", view.HostPage ?? "wwwroot/index.html").Replace('\\', '/');

            web.MapStaticAssets();
            web.MapGet("/_framework/blazor.webview.js", () => Results.Text(Script(), "text/javascript"));
            web.MapBlazorHub();
            web.MapFallbackToFile(hostPage);
            web.StartAsync().GetAwaiter().GetResult();

            foreach (var address in web.Urls)
            {
                Console.WriteLine($"Evtatec is served at {address}");
            }
        }

        // What the web view's own script does: start Blazor, then add each root component at its selector.
        private static string Script()
        {
            var selectors = string.Join(",", Served.Select(c => System.Text.Json.JsonSerializer.Serialize(c.Selector)));
            return $$"""
                (async () => {
                    const script = document.createElement('script');
                    script.src = '_framework/blazor.server.js';
                    script.setAttribute('autostart', 'false');
                    await new Promise(resolve => { script.onload = resolve; document.head.appendChild(script); });
                    await Blazor.start();
                    for (const selector of [{{selectors}}]) {
                        await Blazor.rootComponents.add(document.querySelector(selector), selector, {});
                    }
                })();
                """;
        }
    }
}
