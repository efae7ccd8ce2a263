/*
 * Tests a file-backed event store through its public async API, using a temporary folder and a
 * fake clock fixed at 1 June 2024 UTC. Every store comes from Open on the same events.json.
 * Reopening after a write therefore checks what reached the file, not what one instance holds in
 * memory. The tests cover versioned updates, alert validation and limits, export and import,
 * recovery from a broken file, and re-reading under changed time zone data.
 */
using System.Net;
using Evtatec.Core;
using Evtatec.Core.Contracts;
using Evtatec.Core.Events;
using Evtatec.Core.Time;
using Evtatec.Shared.Services;
using Evtatec.Shared.Services.Device;
using Microsoft.Extensions.Logging.Abstractions;
using NodaTime;
using NodaTime.Testing;
using NodaTime.Testing.TimeZones;
using NodaTime.TimeZones;

namespace Evtatec.Tests.Shared;

public sealed class DeviceEventStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own directory and
    /// starts with no events.json.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("evtatec-").FullName;
    private readonly FakeClock clock = new(Instant.FromUtc(2024, 6, 1, 0, 0));

    private string FilePath => Path.Combine(folder, "events.json");

    /// <summary>
    /// Defaults to the real TZDB; the time zone test passes a fake provider to act as a data
    /// update.
    /// </summary>
    private DeviceEventStore Open(IDateTimeZoneProvider? zones = null) =>
        new(FilePath, clock, zones ?? DateTimeZoneProviders.Tzdb, NullLogger<DeviceEventStore>.Instance);

    /// <summary>
    /// 1 January 2024 12:00 in Europe/Berlin falls in winter time, which is why the update below
    /// expects an offset of +1 hour. Version stays null for creates; updates pass the version last
    /// read.
    /// </summary>
    private static EventRequest Request(string name = "Wedding", ulong? version = null) =>
        new(name, null, "ring", new LocalDateTime(2024, 1, 1, 12, 0), "Europe/Berlin", null, version);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task Events_are_created_updated_from_their_version_and_deleted()
    {
        var store = Open();
        var created = await store.CreateEventAsync(Request());

        // The update sends the version from creation, and the returned Version of 2 shows that a
        // successful update raises it.
        var updated = await store.UpdateEventAsync(created.Id, Request("Our wedding", created.Version));
        // created.Version is now stale, because the update above already moved the event to
        // version 2, so the store answers 409 with version_conflict.
        var stale = await Assert.ThrowsAsync<ApiException>(() => store.UpdateEventAsync(created.Id, Request("Late", created.Version)));
        // A name made only of whitespace counts as missing and is reported as "required" under
        // Name.
        var invalid = await Assert.ThrowsAsync<ApiException>(() => store.CreateEventAsync(Request(" ")));

        Assert.Equal(("Our wedding", 2UL, Offset.FromHours(1)), (updated.Name, updated.Version, updated.Offset));
        Assert.Equal((HttpStatusCode.Conflict, "version_conflict"), (stale.Status, stale.Code));
        Assert.Equal(["required"], invalid.Errors["Name"]);

        await store.DeleteEventAsync(created.Id);
        // A fresh instance reads the file, so this shows the deletion was written to disk.
        Assert.Empty(await Open().GetEventsAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<ApiException>(() => store.GetEventAsync(created.Id))).Status);
    }

    [Fact]
    public async Task Alerts_are_refused_when_invalid_duplicate_or_over_the_limit()
    {
        var store = Open();
        var ev = await store.CreateEventAsync(Request());
        // A milestone 1000 days after 1 January 2024 lies well after the clock's 1 June 2024. Its
        // next firing is reported as the day-before one.
        var first = await store.CreateAlertAsync(ev.Id, new AlertRequest(AlertKind.Milestone, 1000, TimeUnit.Days, true));

        // This matches the first alert in kind, value and unit and differs only in the last flag,
        // yet it is still a duplicate, so that flag is not part of what makes alerts distinct.
        var duplicate = await Assert.ThrowsAsync<ApiException>(() => store.CreateAlertAsync(ev.Id, new AlertRequest(AlertKind.Milestone, 1000, TimeUnit.Days, false)));
        // 10 days after 1 January 2024 is 11 January, before the clock's 1 June, so the store
        // rejects Value as in_past.
        var past = await Assert.ThrowsAsync<ApiException>(() => store.CreateAlertAsync(ev.Id, new AlertRequest(AlertKind.Milestone, 10, TimeUnit.Days, false)));
        // Adds 19 distinct milestones, at 10,000 hours (about 417 days) and multiples of it, all
        // in the future. Together with the first alert the event holds 20, and the next alert is
        // refused with limit_reached.
        for (var i = 1; i < 20; i++)
            await store.CreateAlertAsync(ev.Id, new AlertRequest(AlertKind.Milestone, 10_000 * i, TimeUnit.Hours, false));
        var limit = await Assert.ThrowsAsync<ApiException>(() => store.CreateAlertAsync(ev.Id, new AlertRequest(AlertKind.Anniversary, null, null, false)));

        Assert.Equal(FireKind.DayBefore, first.NextFireKind);
        Assert.Equal("duplicate", duplicate.Code);
        Assert.Equal(["in_past"], past.Errors["Value"]);
        Assert.Equal("limit_reached", limit.Code);

        // Once the first alert is removed, the 19 hour-based milestones remain, read back through
        // a new instance.
        await store.DeleteAlertAsync(ev.Id, first.Id);
        Assert.Equal(19, (await Open().GetEventAsync(ev.Id)).Alerts.Count);
    }

    [Fact]
    public async Task An_export_reads_back_and_imports_add_or_replace()
    {
        var store = Open();
        var kept = await store.CreateEventAsync(Request("Kept"));
        await store.CreateAlertAsync(kept.Id, new AlertRequest(AlertKind.Anniversary, null, null, false));
        var json = await store.ExportAsync(new ProfileResponse("Europe/Berlin", "en", "system", true));
        // The exported JSON must parse back into an ExportFile, whose Events the imports below
        // reuse.
        Assert.True(ExportFile.TryRead(json, out var export));
        // A copy of Kept under a new Id, so the store treats it as a separate event.
        var other = export.Events[0] with { Id = Guid.NewGuid(), Name = "Other" };
        clock.AdvanceMinutes(1);

        // Imports without replacing. Kept's Id already exists and the last copy has an empty name,
        // so only Other is added, giving ImportResponse(1, 2).
        var added = await store.ImportAsync(new ImportRequest([.. export.Events, other, other with { Id = Guid.NewGuid(), Name = "" }], false));
        Assert.Equal(new ImportResponse(1, 2), added);
        Assert.Equal(["Other", "Kept"], (await store.GetEventsAsync()).Select(e => e.Name));

        // Importing with replace set leaves exactly the exported content: one event, Kept, with
        // its one alert and its original Id.
        var replaced = await store.ImportAsync(new ImportRequest(export.Events, true));
        var events = await Open().GetEventsAsync();
        Assert.Equal(new ImportResponse(1, 0), replaced);
        Assert.Equal((kept.Id, 1), (events.Single().Id, events.Single().Alerts.Count));
    }

    [Fact]
    public async Task An_unreadable_file_is_moved_aside()
    {
        // Writes text that cannot parse as JSON into the store's file before any store opens it.
        await File.WriteAllTextAsync(FilePath, "{ not json");

        // The store opens as empty instead of failing, and it renames the bad file with an
        // unreadable- suffix rather than overwriting it.
        Assert.Empty(await Open().GetEventsAsync());
        Assert.Contains(Directory.GetFiles(folder), f => Path.GetFileName(f).StartsWith("events.json.unreadable-"));
    }

    [Fact]
    public async Task A_tzdb_update_that_moves_the_offset_flags_the_event_for_review()
    {
        // Created under the real TZDB, where the event's Berlin time has an offset of +1 hour.
        var created = await Open().CreateEventAsync(Request());
        // A Europe/Berlin zone that has used +3 hours since 1900, so the stored local time now
        // resolves to a different offset.
        var moved = new SingleTransitionDateTimeZone(Instant.FromUtc(1900, 1, 1, 0, 0), Offset.FromHours(1), Offset.FromHours(3), "Europe/Berlin");
        // A different VersionId marks the zone data as changed for any store opened with this
        // provider.
        var zones = new DateTimeZoneCache(new FakeDateTimeZoneSource.Builder { VersionId = "changed", Zones = { moved } }.Build());

        // Reopening under the new data recomputes the offset to +3 and flags the event.
        var reread = await Open(zones).GetEventAsync(created.Id);

        Assert.False(created.NeedsReview);
        Assert.True(reread.NeedsReview);
        Assert.Equal(Offset.FromHours(3), reread.Offset);
        // A second reopen with the same data still shows the flag, so it persists rather than
        // appearing only when the change is first seen.
        Assert.True((await Open(zones).GetEventAsync(created.Id)).NeedsReview);
    }
}
