/*
 * Tests the event, alert, profile and import validators. Errors are compared as Field:Code
 * strings, in the order they are returned.
 */
using Evtatec.Core.Contracts;
using Evtatec.Core.Events;
using Evtatec.Core.Time;
using Evtatec.Core.Validation;
using NodaTime;

namespace Evtatec.Tests.Core;

public class ValidationRulesTests
{
    private static readonly IDateTimeZoneProvider Zones = DateTimeZoneProviders.Tzdb;

    /// <summary>
    /// The defaults describe a valid event at noon on a summer day in Berlin; each call changes
    /// only the arguments it names.
    /// </summary>
    private static EventInput Input(string? name = "Wedding", string? description = null, string? icon = "ring", LocalDateTime? local = null, string? zone = "Europe/Berlin", Offset? offset = null) =>
        new(name, description, icon, local ?? new LocalDateTime(2020, 6, 1, 12, 0), zone, offset);

    private static string[] Codes(EventInput input) =>
        EventValidator.Validate(input, Zones, out _).Select(e => $"{e.Field}:{e.Code}").ToArray();

    [Fact]
    public void Events_need_a_name_short_texts_a_known_icon_and_zone_and_a_time_that_exists()
    {
        Assert.Empty(Codes(Input()));
        Assert.Equal(["Name:required"], Codes(Input(name: "  ")));
        // 101 and 501 characters each go one past a limit, and both errors are reported, name
        // first.
        Assert.Equal(["Name:too_long", "Description:too_long"], Codes(Input(name: new string('a', 101), description: new string('b', 501))));
        Assert.Equal(["IconKey:invalid_icon"], Codes(Input(icon: "unicorn")));
        Assert.Equal(["TimeZoneId:unknown_time_zone"], Codes(Input(zone: "Mars/Olympus")));
        // 2:30 on the spring-forward night does not exist in Berlin.
        Assert.Equal(["LocalDateTime:skipped_local_time"], Codes(Input(local: new LocalDateTime(2024, 3, 31, 2, 30))));
    }

    [Fact]
    public void An_ambiguous_time_resolves_to_the_earlier_instant_unless_the_preferred_offset_names_the_later()
    {
        // 2:30 on the autumn night happens twice, first at +2 and then at +1.
        var local = new LocalDateTime(2024, 10, 27, 2, 30);

        EventValidator.Validate(Input(local: local), Zones, out var earlier);
        EventValidator.Validate(Input(local: local, offset: Offset.FromHours(1)), Zones, out var later);

        Assert.Equal(Offset.FromHours(2), earlier!.Value.Offset);
        Assert.Equal(Offset.FromHours(1), later!.Value.Offset);
    }

    [Fact]
    public void Alerts_are_checked_for_their_kind()
    {
        // The start lies five months before now, so short milestones and the event start are
        // already past.
        var start = Zones["Europe/Berlin"].AtStrictly(new LocalDateTime(2024, 1, 1, 0, 0));
        var now = Instant.FromUtc(2024, 6, 1, 0, 0);
        string[] Check(AlertKind kind, long? value, TimeUnit? unit) =>
            AlertValidator.Validate(new AlertDefinition(kind, value, unit, false), start, now).Select(e => $"{e.Field}:{e.Code}").ToArray();

        // 1000 days from the start is still ahead.
        Assert.Empty(Check(AlertKind.Milestone, 1000, TimeUnit.Days));
        // A milestone without value and unit reports both, Unit first.
        Assert.Equal(["Unit:required", "Value:required"], Check(AlertKind.Milestone, null, null));
        // 301 years is refused as out of range.
        Assert.Equal(["Value:out_of_range"], Check(AlertKind.Milestone, 301, TimeUnit.Years));
        // Ten days from the start were reached before now.
        Assert.Equal(["Value:in_past"], Check(AlertKind.Milestone, 10, TimeUnit.Days));
        Assert.Equal(["Kind:in_past"], Check(AlertKind.EventStart, null, null));
        // An anniversary must carry no value or unit.
        Assert.Equal(["Value:not_applicable"], Check(AlertKind.Anniversary, 1, TimeUnit.Years));
    }

    [Fact]
    public void Profiles_need_a_known_zone_language_and_theme()
    {
        // "system" is accepted for both language and theme.
        Assert.Empty(ProfileValidator.Validate(new ProfileRequest("Europe/Berlin", "system", "system", true), Zones));
        Assert.Equal(
            ["TimeZoneId:unknown_time_zone", "Language:invalid", "Theme:invalid"],
            ProfileValidator.Validate(new ProfileRequest("Mars/Olympus", "fr", "pink", true), Zones).Select(e => $"{e.Field}:{e.Code}"));
    }

    [Fact]
    public void Imports_take_valid_events_and_leave_out_alerts_that_would_be_refused()
    {
        var createdAt = Instant.FromUtc(2024, 6, 1, 0, 0);
        AlertResponse Alert(AlertKind kind, long? value, TimeUnit? unit) => new(Guid.NewGuid(), kind, value, unit, false, null, null);
        // The incoming event uses the ambiguous autumn time with the later offset. Its alerts are
        // two identical milestones and an anniversary that carries a value.
        var incoming = new EventResponse(Guid.NewGuid(), "Wedding", null, "ring", new LocalDateTime(2024, 10, 27, 2, 30), "Europe/Berlin",
            Offset.FromHours(1), Instant.MinValue, false, 3,
            [Alert(AlertKind.Milestone, 1000, TimeUnit.Days), Alert(AlertKind.Milestone, 1000, TimeUnit.Days), Alert(AlertKind.Anniversary, 5, TimeUnit.Years)]);

        var valid = ImportValidator.Check(incoming, Zones, createdAt)!;

        Assert.Equal(incoming.Id, valid.Id);
        Assert.Equal(Offset.FromHours(1), valid.Moment.Offset);
        // The id and the later offset are kept. Only one milestone remains: the duplicate and the
        // anniversary with a value are left out, and the event is not refused for them.
        Assert.Equal([new AlertDefinition(AlertKind.Milestone, 1000, TimeUnit.Days, false)], valid.Alerts);
        // A name that fails validation makes the whole event be refused.
        Assert.Null(ImportValidator.Check(incoming with { Name = "" }, Zones, createdAt));
        // Thirty valid milestones are cut to MaxAlertsPerEvent.
        Assert.Equal(EventRules.MaxAlertsPerEvent, ImportValidator.Check(incoming with
        {
            Alerts = Enumerable.Range(1, 30).Select(v => Alert(AlertKind.Milestone, v * 1000, TimeUnit.Hours)).ToList(),
        }, Zones, createdAt)!.Alerts.Count);
    }
}
