using System.Net.Http;
using System.Text.Json;
using Evtatec.Core.Contracts;
using Evtatec.Core.Models;
using Evtatec.Core.Versioning;

namespace Evtatec.Shared.Services;

/// <summary>Notices that a release newer than the one running exists, on this runtime's update path.</summary>
/// <remarks>Silent on network, parse and cancellation failures: a missing release notice is not worth a dialog, and the next check tries again.</remarks>
public sealed class UpdateMonitor : IDisposable
{
    private ReleaseClient releases;
    private IAppUpdater updater;
    /// <summary>
    /// Cancelled and disposed in Dispose, which ends the check loop.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Holds a version rather than a release, so a newer offer prompts again.
    /// </summary>
    private AppVersion? dismissed;
    private bool suppressed;
    private bool started;

    /// <summary>Takes the host's <see cref="IAppUpdater"/>, which decides the build path.</summary>
    public UpdateMonitor(ReleaseClient releases, IAppUpdater updater)
    {
        this.releases = releases;
        this.updater = updater;
    }

    /// <summary>Raised when the available release or its visibility changes.</summary>
    public event Action? Changed;

    /// <summary>How this runtime installs updates.</summary>
    public UpdateMode Mode => updater.Mode;

    /// <summary>The channels and the web revision, once a check has succeeded: the settings card shows them even when nothing is offered.</summary>
    public VersionResponse? Versions { get; private set; }

    /// <summary>The release to offer, if one beats this runtime on this install's channel.</summary>
    public AppRelease? Available { get; private set; }

    /// <summary>Whether the floating prompt should be shown right now: not while suppressed, and not for a dismissed release unless a newer one is offered.</summary>
    public bool ShouldPrompt =>
        !suppressed
        && Available is { } release
        && (dismissed is null || AppVersion.Of(release).IsNewerThan(dismissed));

    /// <summary>What is running, so the card shows it against what is offered.</summary>
    public static AppVersion Current { get; } = AppVersion.Of(typeof(UpdateMonitor).Assembly);

    /// <summary>
    /// The first check runs at once; this is the wait between later checks.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    /// <summary>Starts the periodic check. Idempotent.</summary>
    public void Start()
    {
        if (!started)
        {
            started = true;
            // Not awaited on purpose: RunAsync catches its own cancellation and disposal.
            _ = RunAsync();
        }
    }

    /// <summary>Checks once now.</summary>
    /// <remarks>A failed request or unreadable response leaves the state as it was and the loop checks again later.</remarks>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // Kept even when nothing is offered, so the card can show the channels.
            Versions = await releases.GetVersionsAsync(ct);
            var chosen = updater.SelectRelease(Versions);
            // Offered only when strictly newer than the running build. An equal or older release
            // clears the offer.
            Available = chosen is not null && AppVersion.Of(chosen).IsNewerThan(Current) ? chosen : null;
            // Raised on every successful check, even when nothing changed.
            Changed?.Invoke();
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException)
        {
            // Left as it was; the next check tries again.
        }
    }

    /// <summary>Hides the prompt for this release until a newer one appears, without suppressing future checks.</summary>
    public void Dismiss()
    {
        if (Available is { } release)
        {
            dismissed = AppVersion.Of(release);
            Changed?.Invoke();
        }
    }

    /// <summary>Turns prompting off or back on. Turning it on treats the release now on offer as dismissed.</summary>
    public void SuppressPrompt(bool suppress)
    {
        // Turning prompts back on dismisses the current offer, so Changed can fire twice.
        suppressed = suppress;
        if (!suppress)
        {
            Dismiss();
        }

        Changed?.Invoke();
    }

    /// <summary>Installs the offered release through this runtime's updater, if one is offered.</summary>
    public Task InstallAsync() => Available is { } release ? updater.InstallAsync(release) : Task.CompletedTask;

    // A cancellation-throwing delay thrown at dispose would be an unobserved task exception.
    async Task RunAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(Interval);
            while (!stopping.IsCancellationRequested)
            {
                await CheckAsync(stopping.Token);
                // A false result means the timer was disposed. Cancellation throws instead and is
                // caught below.
                if (!await timer.WaitForNextTickAsync(stopping.Token))
                {
                    break;
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
        {
            // Disposed: no more checks.
        }
    }

    /// <summary>Stops the monitor when the circuit goes away.</summary>
    public void Dispose()
    {
        // Cancelling first lets the loop stop. A later use of the disposed token throws
        // ObjectDisposedException, which RunAsync also catches.
        stopping.Cancel();
        stopping.Dispose();
    }
}
