namespace Evtatec;

/// <summary>The application: one window holding the Blazor page.</summary>
public class App : Application
{
    /// <inheritdoc />
    protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage());
}
