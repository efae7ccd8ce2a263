using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using NodaTime;

namespace Evtatec.Shared.Diagnostics;

/// <summary>
/// Registers error reporting the same way for every host.
/// </summary>
public static class ErrorReportingSetup
{
    /// <summary>
    /// IClock must already be registered or resolving the reporter throws. Without a store,
    /// NoErrorReportStore is used and nothing survives the run.
    /// </summary>
    public static IServiceCollection AddErrorReporting(
        this IServiceCollection services,
        Uri serverAddress,
        Func<ClientDescription> describe,
        IErrorReportStore? store = null)
    {
        // A client of its own, so a report that cannot be delivered is not
        // reported again through the app's API client.
        services.AddSingleton(sp => new ErrorReporter(
            new HttpClient { BaseAddress = serverAddress, Timeout = TimeSpan.FromSeconds(30) },
            describe,
            sp.GetRequiredService<IClock>(),
            store ?? new NoErrorReportStore(),
            sp));
        // TryAddEnumerable adds the provider only once, even if this is called again.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, ErrorReportingLoggerProvider>());
        return services;
    }
}
