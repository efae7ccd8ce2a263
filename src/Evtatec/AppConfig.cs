namespace Evtatec;

/// <summary>Where the app finds the Evtatec service.</summary>
public static class AppConfig
{
    /// <summary>The service's address; the EVTATEC_API_BASE_URL setting points it at another.</summary>
    public static Uri ApiBaseUrl { get; } = new(Environment.GetEnvironmentVariable("EVTATEC_API_BASE_URL") is { Length: > 0 } address
        ? address
        : "http://localhost:5080/");
}
