using System.Net.Http.Json;
using System.Text.Json;
using Evtatec.Core.Contracts;
using Evtatec.Core.Diagnostics;
using Evtatec.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using NodaTime;

namespace Evtatec.Shared.Diagnostics;

/// <summary>
/// Queues client problems and sends them to the server in batches, retrying
/// after an outage; the store keeps what is still pending across a crash.
/// </summary>
public sealed class ErrorReporter(
    HttpClient http,
    Func<ClientDescription> describe,
    IClock clock,
    IErrorReportStore store,
    IServiceProvider services)
{
    public const bool EnabledByDefault = true;
    public const string EnabledKey = "evtatec.errorreports";
    public const string InstallationKey = "evtatec.installation";
    public const string Endpoint = "api/diagnostics/client-logs";
    /// <summary>
    /// At most 50 entries wait to be sent, the oldest dropped first; at most 100 are accepted per
    /// instance; at most 500 signatures are tracked before the table is reset.
    /// </summary>
    private const int MaxQueued = 50;
    private const int MaxReportsPerSession = 100;
    private const int MaxSignatures = 500;
    /// <summary>
    /// The short delay gathers a burst of entries into one batch; after a failed send the next try
    /// waits a minute.
    /// </summary>
    private static readonly TimeSpan SendDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);
    private static readonly Duration RepeatWindow = Duration.FromMinutes(10);
    private static readonly JsonSerializerOptions Json = EvtatecJson.CreateOptions();

    private readonly object gate = new();
    private readonly List<ClientLogEntry> queue = [];
    private readonly Dictionary<string, Seen> seen = [];
    private readonly Lazy<ClientDescription> client = new(describe);
    private int reported;
    private bool? enabled;
    private bool stopped;
    private bool started;
    private string? installationId;
    private Task? sending;

    public string SessionId { get; } = NewId();

    /// <summary>
    /// Set by the shell on every navigation.
    /// </summary>
    public string? Page { get; set; }

    /// <summary>
    /// Resolved from the container on each use; GetRequiredService throws when no storage is
    /// registered.
    /// </summary>
    private IPreferenceStorage Storage => services.GetRequiredService<IPreferenceStorage>();

    /// <summary>
    /// Observes unhandled exceptions and unobserved task exceptions, then
    /// requeues what a previous run left behind.
    /// </summary>
    public void Start()
    {
        lock (gate)
        {
            // A second Start returns here, so the handlers are attached only once.
            if (started)
                return;
            started = true;
        }

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        try
        {
            // A previous run may have been taken down before it could send.
            foreach (var entry in store.TakeAll())
                Enqueue(entry);
        }
        catch (Exception exception)
        {
            Trace(exception);
        }
    }

    /// <summary>Records one problem; never throws.</summary>
    public void Report(ClientLogLevel level, string category, string message, Exception? exception = null)
    {
        try
        {
            Enqueue(new ClientLogEntry(
                clock.GetCurrentInstant(),
                level,
                category,
                message,
                exception?.GetType().FullName,
                exception?.ToString(),
                Page, 1));
        }
        catch (Exception failure)
        {
            Trace(failure);
        }
    }

    /// <summary>
    /// Called when the app is already going down: the queue is saved to the
    /// store for the next run instead of waiting for the deferred send.
    /// </summary>
    public void ReportCrash(Exception exception)
    {
        // Queued before saving, so the crash itself is among what the next run sends, unless
        // reporting is off.
        Report(ClientLogLevel.Critical, "Crash", exception.Message, exception);
        try
        {
            lock (gate)
                store.Save([.. queue]);
        }
        catch (Exception failure)
        {
            Trace(failure);
        }
    }

    public async Task<bool> IsEnabledAsync()
    {
        if (enabled is { } value)
            return value;

        // Anything other than "on" or "off", a missing value included, means the default; the
        // answer is then cached.
        value = await Storage.GetAsync(EnabledKey) switch
        {
            "on" => true,
            "off" => false,
            _ => EnabledByDefault,
        };
        enabled = value;
        return value;
    }

    /// <summary>Turning it off also forgets what is queued.</summary>
    public async Task SetEnabledAsync(bool value)
    {
        enabled = value;
        await Storage.SetAsync(EnabledKey, value ? "on" : "off");
        if (!value)
        {
            lock (gate)
                queue.Clear();
        }
    }

    /// <summary>
    /// Created once and kept in preference storage, so the installation keeps
    /// one id across runs.
    /// </summary>
    public async Task<string> GetInstallationIdAsync()
    {
        if (installationId is not null)
            return installationId;

        var stored = await Storage.GetAsync(InstallationKey);
        if (string.IsNullOrWhiteSpace(stored))
        {
            stored = NewId();
            await Storage.SetAsync(InstallationKey, stored);
        }

        return installationId = stored;
    }

    /// <summary>Never throws; the app has to carry on without logging.</summary>
    public async Task<bool> FlushAsync(CancellationToken ct = default)
    {
        if (!await IsEnabledAsync().ConfigureAwait(false))
            return true;

        ClientLogEntry[] batch;
        lock (gate)
        {
            // True means nothing is left to send: reporting is off or the queue is empty.
            if (stopped || enabled is false || queue.Count == 0)
                return enabled is false || queue.Count == 0;
            // A copy, so the lock is not held during the request.
            batch = [.. queue];
        }

        var app = UpdateMonitor.Current;
        var info = new ClientInfo(client.Value.Platform, $"{app.Number} ({app.Build})", client.Value.OsVersion ?? string.Empty,
            client.Value.Device, System.Globalization.CultureInfo.CurrentUICulture.Name, await GetInstallationIdAsync(), SessionId);
        var body = new ClientLogRequest(info, batch);
        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                // 'api/...' has no leading slash, so it resolves below the
                // server address.
                Content = JsonContent.Create(body, options: Json),
            };
            response = await http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Trace(exception);
            return false;
        }

        // Only 204 counts as delivered; any other status keeps the batch queued for a retry.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            lock (gate)
            {
                foreach (var entry in batch)
                {
                    // Entries added while sending stay queued.
                    int index = queue.FindIndex(sent => ReferenceEquals(sent, entry));
                    // A sent entry may already be gone, dropped by the queue limit or cleared when
                    // reporting was turned off.
                    if (index >= 0)
                        queue.RemoveAt(index);
                }
            }
            response.Dispose();
            return true;
        }

        response.Dispose();
        return false;
    }

    /// <summary>
    /// The first 12 of the 32 hex digits, 48 bits of the GUID.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Failures of the reporting itself are dropped.
    /// </summary>
    private static void Trace(Exception exception)
    {
    }

    /// <summary>
    /// Drops over the queue limit and repeats of the same signature inside
    /// the window; every accepted entry schedules the next send.
    /// </summary>
    private void Enqueue(ClientLogEntry entry)
    {
        entry = ClientLogRules.Clean(entry);
        string signature = ClientLogRules.Signature(entry);
        var now = clock.GetCurrentInstant();
        lock (gate)
        {
            if (stopped || enabled == false)
                return;

            if (seen.TryGetValue(signature, out var last))
            {
                // Example: reported at 0:00, seen again at 0:03 and 0:07, so Repeats is 2; at 0:12
                // it goes out again with Count 3. The window runs from the last report, not the
                // last sighting.
                if (now - last.LastReported < RepeatWindow)
                {
                    seen[signature] = last with { Repeats = last.Repeats + entry.Count };
                    return;
                }

                // The repeats held back since the last report travel with this one.
                entry = entry with { Count = entry.Count + last.Repeats };
            }
            else if (seen.Count >= MaxSignatures)
                seen.Clear();

            // Set before the session cap check, so past the cap sightings still update the table
            // but none is queued.
            seen[signature] = new Seen(now, 0);

            if (reported >= MaxReportsPerSession)
                return;
            reported++;

            if (queue.Count >= MaxQueued)
                queue.RemoveAt(0);
            queue.Add(entry);

            ScheduleSend(SendDelay);
        }
    }

    /// <summary>
    /// Callers must hold the gate, as both do, since this reads and sets sending.
    /// </summary>
    private void ScheduleSend(TimeSpan delay)
    {
        // One pending send is enough: any later entry simply queues for the
        // same send.
        if (sending is null)
            sending = SendAfterAsync(delay);
    }

    private async Task SendAfterAsync(TimeSpan delay)
    {
        bool retry = false;
        try
        {
            await Task.Delay(delay).ConfigureAwait(false);
            retry = !await FlushAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Trace(exception);
            retry = true;
        }
        finally
        {
            lock (gate)
            {
                sending = null;
                // While a send was pending, Enqueue could not schedule another, so entries added
                // meanwhile are picked up here.
                if (queue.Count > 0 && !stopped)
                    ScheduleSend(retry ? RetryDelay : SendDelay);
            }
        }
    }

    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // Non-exception objects carry nothing useful.
        if (e.ExceptionObject is not Exception exception)
            return;

        // A terminating exception leaves no time for the deferred send, so the queue is saved
        // instead.
        if (e.IsTerminating)
            ReportCrash(exception);
        else
            Report(ClientLogLevel.Critical, "AppDomain", exception.Message, exception);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Flatten unwraps nested aggregates so each inner exception is reported on its own.
        foreach (var exception in e.Exception.Flatten().InnerExceptions)
            Report(ClientLogLevel.Error, "TaskScheduler", exception.Message, exception);
    }

    private sealed record Seen(NodaTime.Instant LastReported, int Repeats);
}
