/*
 * Drives the app's Blazor pages with bUnit, using the services MauiProgram builds, and points the
 * app's data at a new temporary folder. The constructor sets the environment before it builds the
 * app. It then lets bUnit's container fall back to the app's provider and adds scoped
 * registrations for the types that need the renderer's JS runtime. Each test seeds events through
 * IEventStore, renders a page or component and drives its inputs. It then checks the markup and
 * the state the app leaves: the store, preference storage and the files the app writes under the
 * folder. xUnit makes a new instance for each test, so each test gets its own folder, and it is
 * deleted on dispose.
 */
using System.Globalization;
using Bunit;
using Bunit.TestDoubles;
using Evtatec;
using Evtatec.Core;
using Evtatec.Core.Contracts;
using Evtatec.Core.Events;
using Evtatec.Shared.Components;
using Evtatec.Shared.Pages;
using Evtatec.Shared.Services;
using Evtatec.Shared.Services.Device;
using Evtatec.WinUI;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NodaTime;

namespace Evtatec.Tests.App;

/// <summary>The jobs of the app as MauiProgram composes it; bUnit's renderer stands in for the web view.</summary>
public sealed class AppTests : IAsyncLifetime
{
    /// <summary>
    /// EVTATEC_DATA points the app at this folder, so the AppData and Shared paths the tests read
    /// lie under it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("evtatec-app-").FullName;
    private readonly BunitContext context = new();
    private readonly IServiceProvider services;

    public AppTests()
    {
        // Environment variables are process-wide, so both are set before CreateMauiApp runs.
        // Clearing EVTATEC_PICK_FILE keeps the value set by the import test from reaching later
        // tests.
        Environment.SetEnvironmentVariable("EVTATEC_DATA", folder);
        Environment.SetEnvironmentVariable("EVTATEC_PICK_FILE", null);
        services = MauiProgram.CreateMauiApp().Services;
        // Many assertions match English text, and the settings test switches the culture to
        // German, so each test starts back on English.
        AppPreferences.ApplyCulture("en");
        // Loose mode lets JS interop calls that no test has set up return default values, so the
        // render does not fail.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // bUnit's container resolves anything it does not register itself from the app's provider,
        // so pages get the app's store and services without registering them again.
        context.Services.AddFallbackServiceProvider(services);
        // Scoped per web view: they take the renderer's JS runtime, which the host hands in.
        context.Services.AddScoped(sp => new AppPreferences(services.GetRequiredService<IPreferenceStorage>(), sp.GetRequiredService<IJSRuntime>()));
        // The profile store is built like AppPreferences: it takes the scoped AppPreferences from
        // this container and the singletons from the app's provider.
        context.Services.AddScoped<IProfileStore>(sp => new DeviceProfileStore(sp.GetRequiredService<AppPreferences>(), services.GetRequiredService<DeviceNotificationSettings>(), services.GetRequiredService<IPreferenceStorage>()));
        // DataImport asks its IServiceProvider, which does not look in the fallback.
        context.Services.AddSingleton(services.GetRequiredService<IFileOpener>());
    }

    /// <summary>
    /// Nothing needs asynchronous setup.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The renderer is disposed before the folder is removed recursively.
        await context.DisposeAsync();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Resolved from the app's provider, which is also the fallback the rendered pages use.
    /// </summary>
    private IEventStore Store => services.GetRequiredService<IEventStore>();

    /// <summary>
    /// Builds an event at noon on 1 June of the given year in Berlin. version stays null on create
    /// and is passed as the expected version on update.
    /// </summary>
    private static EventRequest Request(string name, int year, ulong? version = null) =>
        new(name, null, "party", new LocalDateTime(year, 6, 1, 12, 0), "Europe/Berlin", null, version);

    /// <summary>
    /// The current address after navigation, read from bUnit's navigation manager.
    /// </summary>
    private string Uri => context.Services.GetRequiredService<NavigationManager>().Uri;

    [Fact]
    public async Task The_list_starts_empty_then_shows_the_spotlight_sorts_and_searches_from_eight_events()
    {
        var home = context.Render<Home>();
        home.WaitForAssertion(() => Assert.Contains("No events yet", home.Markup));

        await Store.CreateEventAsync(Request("Wedding", 2015));
        await Store.CreateEventAsync(Request("Moon landing", 2069));
        home = context.Render<Home>();
        home.WaitForAssertion(() => Assert.Contains("Moon landing", home.Find(".spotlight").TextContent));
        // With only two events the list has no search box; the box is looked for again once six
        // more events make eight.
        Assert.Empty(home.FindAll(".list-search__input"));

        await home.Find(".list-sort__select").ChangeAsync(new() { Value = "name" });
        // Reduces each row to the name it contains, so sorting by name must give alphabetical
        // order.
        Assert.Equal(["Moon landing", "Wedding"], home.FindAll("a.event-row").Select(r => r.TextContent.Contains("Wedding") ? "Wedding" : "Moon landing"));

        for (var i = 0; i < 6; i++)
            await Store.CreateEventAsync(Request($"Birthday {i}", 2000 + i));
        home = context.Render<Home>();
        // The search is expected to ignore case: "MOON" leaves exactly one row out of eight.
        await home.WaitForElement(".list-search__input").InputAsync(new() { Value = "MOON" });
        Assert.Single(home.FindAll("a.event-row"));
    }

    [Fact]
    public async Task An_event_is_created_through_the_form_and_an_empty_name_is_refused()
    {
        var form = context.Render<EventForm>();
        form.WaitForAssertion(() => form.Find("#moment"));
        // A leap-day local time, which must come back unchanged in the saved event.
        await form.Find("#moment").ChangeAsync(new() { Value = "2020-02-29T18:00:00" });
        await form.Find("form").SubmitAsync();
        form.WaitForAssertion(() => Assert.Contains("Required.", form.Find(".field-error").TextContent));
        // The refused submit saves nothing.
        Assert.Empty(await Store.GetEventsAsync());

        await form.Find("#name").ChangeAsync(new() { Value = "Leap day" });
        await form.Find("form").SubmitAsync();
        var saved = Assert.Single(await Store.GetEventsAsync());
        Assert.Equal(("Leap day", new LocalDateTime(2020, 2, 29, 18, 0)), (saved.Name, saved.LocalDateTime));
        // After a successful save the form navigates to the new event's page.
        Assert.EndsWith($"/event/{saved.Id}", Uri);
    }

    [Fact]
    public async Task An_event_is_edited_and_a_stale_version_is_a_conflict()
    {
        var ev = await Store.CreateEventAsync(Request("Wedding", 2015));
        var form = context.Render<EventForm>(p => p.Add(x => x.Id, ev.Id));
        form.WaitForAssertion(() => Assert.Equal("Wedding", form.Find("#name").GetAttribute("value")));

        await form.Find("#name").ChangeAsync(new() { Value = "Our wedding" });
        await form.Find("form").SubmitAsync();
        // The edit is saved under the same id.
        Assert.Equal("Our wedding", (await Store.GetEventAsync(ev.Id)).Name);

        // The same page goes on to a missing event, then to a new one.
        form.Render(p => p.Add(x => x.Id, Guid.NewGuid()));
        form.WaitForAssertion(() => Assert.Contains("This event could not be found.", form.Markup));
        form.Render(p => p.Add(x => x.Id, null));
        // Without an Id the same form resets to an empty new-event form.
        form.WaitForAssertion(() => Assert.Null(form.Find("#name").GetAttribute("value")));

        // This second form loads the event, and then the store is updated behind its back with
        // version 2. The form still holds the version it loaded, so its submit must report a
        // conflict and leave the other write in place.
        var stale = context.Render<EventForm>(p => p.Add(x => x.Id, ev.Id));
        stale.WaitForAssertion(() => stale.Find("#name"));
        await Store.UpdateEventAsync(ev.Id, Request("Changed elsewhere", 2015, 2));
        await stale.Find("form").SubmitAsync();
        stale.WaitForAssertion(() => Assert.Contains("This event was changed elsewhere.", stale.Markup));
        Assert.Equal("Changed elsewhere", (await Store.GetEventAsync(ev.Id)).Name);
    }

    [Fact]
    public async Task Settings_are_saved_and_replan_the_toasts_and_an_unknown_manual_zone_is_refused()
    {
        var ev = await Store.CreateEventAsync(Request("Wedding", 2015));
        await Store.CreateAlertAsync(ev.Id, new AlertRequest(AlertKind.Anniversary, null, null, false));
        // The planned notifications the app writes under the data folder; the test reads them to
        // see what was scheduled and in which language.
        var toasts = Path.Combine(folder, "AppData", "notifications.json");
        var settings = context.Render<Settings>();
        settings.WaitForAssertion(() => settings.Find("input[value=dark]"));
        await settings.Find("input[value=dark]").ChangeAsync(new() { Value = true });
        await settings.Find("input[value=de]").ChangeAsync(new() { Value = true });
        var switches = settings.FindAll("input[role=switch]");
        await switches[0].ChangeAsync(new() { Value = false }); // the time zone follows the device
        // With the zone no longer following the device, a manual zone id the zone database does
        // not know must be refused.
        await settings.Find("#settings-timezone").ChangeAsync(new() { Value = "Mars/Olympus" });
        await settings.Find("form").SubmitAsync();
        settings.WaitForAssertion(() => Assert.Contains("Unknown time zone.", settings.Find(".field-error").TextContent));
        var preferences = services.GetRequiredService<IPreferenceStorage>();
        // The refused save stores nothing, so the theme chosen above is still unset.
        Assert.Null(await preferences.GetAsync("evtatec.theme"));
        // At this point the plan still holds English text.
        settings.WaitForAssertion(() => Assert.Contains(" anniversary", File.ReadAllText(toasts)));

        // A known zone and two more switches turned off. This submit must save everything and plan
        // the notifications again in German, without the event name.
        await settings.Find("#settings-timezone").ChangeAsync(new() { Value = "Asia/Tokyo" });
        await settings.FindAll("input[role=switch]")[1].ChangeAsync(new() { Value = false }); // event names
        await settings.FindAll("input[role=switch]")[2].ChangeAsync(new() { Value = false }); // error reports
        await settings.Find("form").SubmitAsync();
        Assert.Equal("dark", await preferences.GetAsync("evtatec.theme"));
        settings.WaitForAssertion(() => Assert.Contains(". Jahrestag", File.ReadAllText(toasts)));
        Assert.DoesNotContain("Wedding", File.ReadAllText(toasts));

        Assert.Equal(("de", "Asia/Tokyo"), (await preferences.GetAsync("evtatec.language"), await preferences.GetAsync("evtatec.timezone")));
        Assert.Equal("false", await preferences.GetAsync("evtatec.notifications.showEventName"));
        Assert.Equal("off", await preferences.GetAsync("evtatec.errorreports"));
        // The saved language also becomes the default UI culture, and the page is reloaded through
        // a navigation with ForceLoad.
        Assert.Equal("de-DE", CultureInfo.DefaultThreadCurrentUICulture?.Name);
        Assert.True(context.Services.GetRequiredService<BunitNavigationManager>().History.First().Options.ForceLoad);
        // The culture is process-wide, so it is reset here for the tests that follow.
        AppPreferences.ApplyCulture("en");
    }

    [Fact]
    public async Task Data_is_exported_imported_to_add_or_replace_and_deleted()
    {
        var kept = await Store.CreateEventAsync(Request("Wedding", 2015));
        var section = context.Render<DeviceDataSection>();
        section.WaitForAssertion(() => section.Find(".btn-secondary"));

        // The secondary button exports; the file is expected in the Shared folder under the data
        // folder.
        await section.Find(".btn-secondary").ClickAsync(new());
        var exported = Path.Combine(folder, "Shared", "evtatec-export.json");
        section.WaitForAssertion(() => Assert.True(File.Exists(exported)));
        // The exported file must be readable again by ExportFile.TryRead.
        Assert.True(ExportFile.TryRead(await File.ReadAllTextAsync(exported), out var export));

        // The import file holds the exported events plus a copy with a new id and name. An
        // add-import of it therefore meets one event that already exists and one new event.
        var other = export.Events[0] with { Id = Guid.NewGuid(), Name = "Other" };
        var file = Path.Combine(folder, "import.json");
        await File.WriteAllTextAsync(file, System.Text.Json.JsonSerializer.Serialize(export with { Events = [.. export.Events, other] }, EvtatecJson.CreateOptions()));
        // The test points EVTATEC_PICK_FILE at this file before clicking Import, and the import
        // below is expected to read it.
        Environment.SetEnvironmentVariable("EVTATEC_PICK_FILE", file);

        // Opens the import dialog, picks the second mode when replacing, confirms, and waits for
        // the result message.
        async Task ImportAsync(bool replace, string expected)
        {
            await section.FindAll("button").First(b => b.TextContent.Contains("Import")).ClickAsync(new());
            section.WaitForAssertion(() => section.Find("input[name=import-mode]"));
            if (replace)
                await section.FindAll("input[name=import-mode]")[1].ChangeAsync(new() { Value = true });
            // The selector accepts either style of confirm button.
            await section.Find(".dialog .btn-primary, .dialog .btn-danger").ClickAsync(new());
            section.WaitForAssertion(() => Assert.Contains(expected, section.Markup));
        }

        // Adding skips the id that is already stored and imports the new one, giving two events.
        // Replacing imports both, so the count stays at two.
        await ImportAsync(false, "Imported 1 events, skipped 1.");
        Assert.Equal(2, (await Store.GetEventsAsync()).Count);
        await ImportAsync(true, "2 imported, 0 skipped");
        Assert.Equal(2, (await Store.GetEventsAsync()).Count);

        // Deleting needs the danger button and then a confirmation in the dialog.
        await section.Find(".btn--danger").ClickAsync(new());
        await section.Find(".dialog .btn-danger").ClickAsync(new());
        section.WaitForAssertion(() => Assert.Contains("All events have been deleted.", section.Markup));
        Assert.Empty(await Store.GetEventsAsync());
        // The export contained the event that existed before it was made.
        Assert.Contains(kept.Id, export.Events.Select(e => e.Id));
    }

    [Fact]
    public async Task The_test_notification_is_shown()
    {
        // ShowTest makes the component offer the test button that is clicked below.
        var setup = context.Render<PushSetup>(p => p.Add(x => x.ShowTest, true));
        await setup.WaitForElement("button").ClickAsync(new());

        setup.WaitForAssertion(() => Assert.Contains("A test notification is on its way.", setup.Markup));
        // The test notification is recorded in the same notifications file as the planned ones.
        Assert.Contains("Notifications are working.", File.ReadAllText(Path.Combine(folder, "AppData", "notifications.json")));
    }

    [Fact]
    public async Task A_notification_launch_argument_opens_the_event_page()
    {
        var ev = await Store.CreateEventAsync(Request("Wedding", 2015));
        await Store.CreateAlertAsync(ev.Id, new AlertRequest(AlertKind.Anniversary, null, null, false));
        var notifications = services.GetRequiredService<DeviceNotifications>();
        await notifications.SyncAsync();
        // The launch argument of the first planned notification, as SyncAsync wrote it.
        var launch = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "AppData", "notifications.json")))
            .RootElement[0].GetProperty("Launch").GetString();

        var routes = context.Render<Routes>();
        // The argument is put after an executable name as a command line. PathFromArguments turns
        // it into a path, and NavigationRequests hands that path to the rendered Routes, which
        // must show the event page.
        services.GetRequiredService<NavigationRequests>().Request(WindowsNotificationPlatform.PathFromArguments($"Evtatec.exe {launch}")!);

        routes.WaitForAssertion(() => Assert.Equal("Wedding", routes.Find("h1").TextContent));
        Assert.EndsWith($"/event/{ev.Id}", Uri);
    }
}
