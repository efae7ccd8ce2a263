/*
 * Tests client services from shared code: list arrangement, preference loading, error reporting,
 * update checks, notification planning and navigation requests. Each test builds its own objects
 * from the fakes in the test doubles file and a FakeClock set to Now. No state passes between
 * tests, except where a fake is shared inside one test.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Bunit;
using Evtatec.Core.Contracts;
using Evtatec.Core.Events;
using Evtatec.Core.Time;
using Evtatec.Shared.Diagnostics;
using Evtatec.Shared.Services;
using Evtatec.Shared.Services.Device;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NodaTime;
using NodaTime.Testing;

namespace Evtatec.Tests.Shared;

public class SharedServicesTests
{
    private static readonly Instant Now = Instant.FromUtc(2024, 6, 1, 0, 0);

    /// <summary>
    /// Builds a list entry dated 1 January of the given year in UTC. upcoming is the entry's next
    /// occurrence, and null means it has none.
    /// </summary>
    private static EventListEntry Entry(string name, string? description, int year, Instant? upcoming) => new(
        new EventResponse(Guid.NewGuid(), name, description, "party", new LocalDateTime(year, 1, 1, 0, 0), "UTC", Offset.Zero,
            Instant.FromUtc(year, 1, 1, 0, 0), false, 1, []), null, upcoming);

    [Fact]
    public void The_list_sorts_each_way_and_searches_ignoring_case_and_accents()
    {
        var entries = new[]
        {
            Entry("Café opening", null, 2020, null),
            Entry("Boat", "a trip to the CAFE", 2030, Now.Plus(Duration.FromDays(3))),
            Entry("Anniversary", null, 2010, Now.Plus(Duration.FromDays(9))),
        };
        // Passing the invariant culture keeps name comparison and accent folding independent of
        // the machine's culture.
        string[] Names(string sort, string? query = null) =>
            EventList.Arrange(entries, sort, query, CultureInfo.InvariantCulture).Select(e => e.Event.Name).ToArray();

        // Boat comes in 3 days and Anniversary in 9, and Café opening has no upcoming date, so it
        // sorts last.
        Assert.Equal(["Boat", "Anniversary", "Café opening"], Names(EventList.SortNext));
        Assert.Equal(["Anniversary", "Boat", "Café opening"], Names(EventList.SortName));
        Assert.Equal(["Anniversary", "Café opening", "Boat"], Names(EventList.SortDate));
        Assert.Equal(["Café opening", "Boat", "Anniversary"], Names(EventList.SortCreated));
        // " cafe " matches "Café opening" despite the accent and Boat through "CAFE" in its
        // description. The surrounding spaces are ignored, and the filtered result keeps the
        // chosen sort.
        Assert.Equal(["Café opening", "Boat"], Names(EventList.SortCreated, " cafe "));
    }

    [Fact]
    public async Task Preferences_drop_stored_values_that_are_no_longer_valid()
    {
        using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        var storage = new MemoryPreferences();
        // fr is not accepted and falls back to system, dark is kept, an unknown zone becomes
        // Automatic and an unknown sort becomes SortNext, while HasStoredValues stays true.
        storage.Values["evtatec.language"] = "fr";
        storage.Values["evtatec.theme"] = "dark";
        storage.Values["evtatec.timezone"] = "Mars/Olympus";
        storage.Values["evtatec.list.sort"] = "random";
        var preferences = new AppPreferences(storage, context.JSInterop.JSRuntime);

        await preferences.LoadAsync();

        Assert.Equal(("system", "dark", AppPreferences.Automatic, EventList.SortNext), (preferences.Language, preferences.Theme, preferences.TimeZoneSetting, preferences.ListSort));
        Assert.True(preferences.HasStoredValues);
    }

    /// <summary>
    /// Builds an ErrorReporter whose HTTP calls go to a FakeHandler, whose saved crashes land in
    /// the returned list, and whose service provider supplies an in-memory IPreferenceStorage.
    /// </summary>
    private static (ErrorReporter Reporter, FakeHandler Handler, FakeClock Clock, List<IReadOnlyList<ClientLogEntry>> Saved) Reporter()
    {
        var handler = new FakeHandler();
        var clock = new FakeClock(Now);
        var saved = new List<IReadOnlyList<ClientLogEntry>>();
        var services = new ServiceCollection().AddSingleton<IPreferenceStorage>(new MemoryPreferences()).BuildServiceProvider();
        var reporter = new ErrorReporter(new HttpClient(handler) { BaseAddress = new Uri("http://localhost/") },
            () => new ClientDescription("Windows", "10.0", "PC"), clock, new RecordingStore(saved), services);
        return (reporter, handler, clock, saved);
    }

    /// <summary>
    /// Reads a request body back with the app's own JSON options, so the assertions see the same
    /// shapes the reporter wrote.
    /// </summary>
    private static ClientLogRequest Sent(string body) => JsonSerializer.Deserialize<ClientLogRequest>(body, EvtatecJson.CreateOptions())!;

    [Fact]
    public async Task Problem_reports_fold_repeats_and_leave_the_queue_only_on_204()
    {
        var (reporter, handler, clock, _) = Reporter();
        for (var i = 0; i < 3; i++)
            reporter.Report(ClientLogLevel.Error, "Store", "Disk full");
        // Three identical reports at the same instant. The server first answers 500, so FlushAsync
        // returns false and the entry stays queued.
        handler.Answer = _ => new HttpResponseMessage(HttpStatusCode.InternalServerError);

        Assert.False(await reporter.FlushAsync());
        handler.Answer = _ => new HttpResponseMessage(HttpStatusCode.NoContent);
        Assert.True(await reporter.FlushAsync());
        // After a 204 the queue is empty. A further flush returns true, and because Bodies still
        // holds only two requests, it sent nothing.
        Assert.True(await reporter.FlushAsync());

        Assert.Equal(2, handler.Bodies.Count);
        var sent = Sent(handler.Bodies[1]);
        Assert.Equal(("Windows", await reporter.GetInstallationIdAsync(), reporter.SessionId), (sent.Client.Platform, sent.Client.InstallationId, sent.Client.SessionId));
        // The three repeats went out as one entry with Count 1.
        Assert.Equal(1, sent.Entries.Single().Count);

        // Eleven minutes later one more report is sent with Count 3: the two repeats held back
        // earlier plus this one.
        clock.AdvanceMinutes(11);
        reporter.Report(ClientLogLevel.Error, "Store", "Disk full");
        await reporter.FlushAsync();
        Assert.Equal(3, Sent(handler.Bodies[2]).Entries.Single().Count);
    }

    [Fact]
    public async Task Turning_reports_off_forgets_the_queue_and_a_crash_is_saved_for_the_next_run()
    {
        var (reporter, handler, _, saved) = Reporter();
        reporter.Report(ClientLogLevel.Warning, "Store", "Slow");
        // Turning reporting off drops the queued warning, so the flush succeeds without making any
        // request.
        await reporter.SetEnabledAsync(false);
        Assert.True(await reporter.FlushAsync());
        Assert.Empty(handler.Bodies);

        await reporter.SetEnabledAsync(true);
        // ReportCrash is not awaited, yet the entry is already in the store, so the crash is saved
        // synchronously as one Critical entry under Crash.
        reporter.ReportCrash(new InvalidOperationException("boom"));
        var entry = saved.Single().Single();
        Assert.Equal((ClientLogLevel.Critical, "Crash", "boom"), (entry.Level, entry.Category, entry.Message));
    }

    /// <summary>
    /// Records each batch passed to Save. TakeAll returns nothing, so no earlier crash is replayed
    /// into a test.
    /// </summary>
    private sealed class RecordingStore(List<IReadOnlyList<ClientLogEntry>> saved) : IErrorReportStore
    {
        public void Save(IReadOnlyList<ClientLogEntry> entries) => saved.Add(entries);

        public IReadOnlyList<ClientLogEntry> TakeAll() => [];
    }

    /// <summary>
    /// An updater in manual mode that picks the Windows release and installs nothing.
    /// </summary>
    private sealed class WindowsUpdater : IAppUpdater
    {
        public UpdateMode Mode => UpdateMode.Manual;

        public AppRelease? SelectRelease(VersionResponse versions) => versions.Windows;

        public Task InstallAsync(AppRelease release) => Task.CompletedTask;
    }

    [Fact]
    public async Task Updates_offer_a_newer_release_and_a_dismissed_one_stays_hidden_until_a_newer_one()
    {
        var published = new AppRelease(UpdateMonitor.Current.Number, UpdateMonitor.Current.Build);
        // The Answer lambda reads published each time it runs, so reassigning published below
        // changes what the next CheckAsync receives.
        var handler = new FakeHandler
        {
            Answer = _ => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonSerializer.Serialize(new VersionResponse(published, published, published), EvtatecJson.CreateOptions())),
            },
        };
        using var monitor = new UpdateMonitor(new ReleaseClient(new HttpClient(handler) { BaseAddress = new Uri("http://localhost/") }), new WindowsUpdater());

        // The published release equals the running one, so versions are known but nothing is
        // offered.
        await monitor.CheckAsync();
        Assert.Null(monitor.Available);
        Assert.NotNull(monitor.Versions);

        published = new AppRelease("99.0.0", 1);
        await monitor.CheckAsync();
        Assert.True(monitor.ShouldPrompt);
        // After dismissing 99.0.0 build 1, the same release is checked again and does not prompt.
        monitor.Dismiss();
        await monitor.CheckAsync();
        Assert.False(monitor.ShouldPrompt);

        // A higher build of the same version number counts as newer and prompts again despite the
        // dismissal.
        published = new AppRelease("99.0.0", 2);
        await monitor.CheckAsync();
        Assert.True(monitor.ShouldPrompt);
    }

    [Fact]
    public async Task Notifications_are_planned_only_while_enabled()
    {
        var folder = Directory.CreateTempSubdirectory("evtatec-").FullName;
        var clock = new FakeClock(Now);
        var store = new DeviceEventStore(Path.Combine(folder, "events.json"), clock, DateTimeZoneProviders.Tzdb, NullLogger<DeviceEventStore>.Instance);
        var ev = await store.CreateEventAsync(new EventRequest("Wedding", null, "ring", new LocalDateTime(2024, 1, 1, 12, 0), "UTC", null, null));
        await store.CreateAlertAsync(ev.Id, new AlertRequest(AlertKind.Anniversary, null, null, true));
        await store.CreateAlertAsync(ev.Id, new AlertRequest(AlertKind.Milestone, 1000, TimeUnit.Days, true));
        // With permission denied, SyncAsync never calls ScheduleAsync, so Scheduled stays null.
        var platform = new FakeNotificationPlatform { State = PushState.Denied };
        var notifications = new DeviceNotifications(store, new DeviceNotificationSettings(new MemoryPreferences()), platform, clock,
            DateTimeZoneProviders.Tzdb, NullLogger<DeviceNotifications>.Instance);

        await notifications.SyncAsync();
        Assert.Null(platform.Scheduled);

        // Once enabled, the anniversary and milestone alerts produce a plan of exactly the
        // platform's MaxScheduled of 5, each entry linking to the event's page.
        platform.State = PushState.Enabled;
        await notifications.SyncAsync();
        Assert.Equal(platform.MaxScheduled, platform.Scheduled!.Count);
        Assert.All(platform.Scheduled, p => Assert.Equal($"/event/{ev.Id}", p.Content.Url));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Navigation_requests_take_only_in_app_paths_once()
    {
        var requests = new NavigationRequests();
        // Absolute and protocol-relative URLs are both ignored, so nothing is pending.
        requests.Request("https://example.org/");
        requests.Request("//example.org/");
        Assert.Null(requests.TakePending());

        // An in-app path is returned once, and the second take finds it cleared.
        requests.Request("/event/1");
        Assert.Equal("/event/1", requests.TakePending());
        Assert.Null(requests.TakePending());
    }
}
