using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Evtatec;

/// <summary>The only page: a BlazorWebView showing the shared library's router.</summary>
public class MainPage : ContentPage
{
    /// <summary>Initialize.</summary>
    public MainPage()
    {
        BlazorWebView view = new() { HostPage = "wwwroot/index.html" };
        // Routes renders into the element of the host page that the "#app" selector finds.
        view.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Routes) });
        Content = view;
    }
}
