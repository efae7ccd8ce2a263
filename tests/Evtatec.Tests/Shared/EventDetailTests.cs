/*
 * Renders the EventDetail page with bUnit against a real DeviceEventStore in a temporary folder,
 * with en-US culture and a clock fixed at 1 June 2024 UTC. The constructor registers the page's
 * services. The store is registered both as IEventStore and as its concrete type, so the page and
 * the tests work on the same instance. OpenAsync creates an event and waits for its heading. The
 * tests then click through the page and check both the markup and the stored data.
 */
using System.Globalization;
using Bunit;
using Evtatec.Core.Contracts;
using Evtatec.Shared.Pages;
using Evtatec.Shared.Services;
using Evtatec.Shared.Services.Device;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NodaTime;
using NodaTime.Testing;

namespace Evtatec.Tests.Shared;

public sealed class EventDetailTests : IAsyncLifetime
{
    private readonly string folder = Directory.CreateTempSubdirectory("evtatec-").FullName;
    private readonly BunitContext context = new();
    private readonly DeviceEventStore store;

    public EventDetailTests()
    {
        // Fixes the number and text formatting so assertions such as "4 months" and "Required."
        // match whatever machine runs the test.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        var clock = new FakeClock(Instant.FromUtc(2024, 6, 1, 0, 0));
        store = new DeviceEventStore(Path.Combine(folder, "events.json"), clock, DateTimeZoneProviders.Tzdb, NullLogger<DeviceEventStore>.Instance);
        // Loose mode answers unplanned JavaScript calls with defaults instead of throwing, and
        // still records them for the focus assertion.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddLocalization();
        context.Services.AddSingleton<IClock>(clock);
        context.Services.AddSingleton<TickService>();
        context.Services.AddSingleton<IPreferenceStorage, MemoryPreferences>();
        context.Services.AddScoped<AppPreferences>();
        context.Services.AddSingleton<IEventStore>(store);
        context.Services.AddSingleton(store);
        context.Services.AddLogging();
        context.Services.AddSingleton(DateTimeZoneProviders.Tzdb);
        context.Services.AddSingleton(AppMode.Device);
        context.Services.AddSingleton<DeviceNotificationSettings>();
        context.Services.AddSingleton<DeviceNotifications>();
        context.Services.AddSingleton<ILocalNotificationPlatform, FakeNotificationPlatform>();
        context.Services.AddSingleton<IPushService, DevicePushService>();
    }

    /// <summary>
    /// There is nothing to prepare asynchronously; IAsyncLifetime is implemented for the async
    /// disposal.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The context is disposed before the folder is removed, so rendered components are torn
        // down before their files go away.
        await context.DisposeAsync();
        Directory.Delete(folder, true);
    }

    private async Task<(EventResponse Event, IRenderedComponent<EventDetail> Page)> OpenAsync()
    {
        // In UTC, 1 January 2024 12:00 to the clock's 1 June 00:00 is 151 days and 12 hours. That
        // is 4 whole months (to 1 May 12:00) plus 30.5 days, which explains the "151" and "4
        // months" checks.
        var ev = await store.CreateEventAsync(new EventRequest("Wedding", "Our day", "ring", new LocalDateTime(2024, 1, 1, 12, 0), "UTC", null, null));
        var page = context.Render<EventDetail>(p => p.Add(x => x.Id, ev.Id));
        // The page loads asynchronously, so the test waits until the heading shows the event's
        // name.
        page.WaitForAssertion(() => Assert.Equal("Wedding", page.Find("h1").TextContent));
        return (ev, page);
    }

    private async Task<int> AlertCountAsync(Guid id) => (await store.GetEventAsync(id)).Alerts.Count;

    [Fact]
    public async Task Opening_an_event_shows_its_name_and_counters_and_delete_returns_to_the_list()
    {
        var (ev, page) = await OpenAsync();

        Assert.Contains("151", page.Find(".counters").TextContent);
        Assert.Contains("4 months", page.Find(".breakdown__parts").TextContent);

        // The first click opens a confirmation dialog; the event is deleted only when the dialog's
        // danger button is clicked.
        await page.Find(".button-row .btn--danger").ClickAsync(new());
        await page.Find(".dialog .btn-danger").ClickAsync(new());

        Assert.Empty(await store.GetEventsAsync());
        Assert.Equal("http://localhost/", context.Services.GetRequiredService<NavigationManager>().Uri);
        // The focus moved into the dialog when it opened, and not again while it was busy.
        Assert.Single(context.JSInterop.Invocations, i => i.Identifier.EndsWith(".focus"));
    }

    [Fact]
    public async Task Alerts_are_added_from_a_suggestion_a_preset_and_a_custom_value_and_removed()
    {
        var (ev, page) = await OpenAsync();

        // A suggestion and a preset chip each add one alert. Submitting the custom form with no
        // value shows "Required." and adds nothing, so the store holds 2.
        await page.Find(".suggestion").ClickAsync(new());
        await page.Find(".chip").ClickAsync(new());
        await page.Find("form.custom-alert").SubmitAsync();
        page.WaitForAssertion(() => Assert.Equal("Required.", page.Find(".field-error").TextContent));
        Assert.Equal(2, await AlertCountAsync(ev.Id));

        // With a value of 2000 the custom form succeeds, and both the list and the store then hold
        // 3 alerts.
        await page.Find("#custom-value").ChangeAsync(new() { Value = "2000" });
        await page.Find("form.custom-alert").SubmitAsync();
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".alert-list__item").Count));
        Assert.Equal(3, await AlertCountAsync(ev.Id));

        // Clicking the first remove button brings both the rendered list and the stored count back
        // to 2.
        await page.Find(".icon-btn--danger").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".alert-list__item").Count));
        Assert.Equal(2, await AlertCountAsync(ev.Id));
    }
}
