/*
 * Tests NotificationPlanner and NotificationTexts against a fixed now, with events whose start
 * lies a month before it.
 */
using Evtatec.Core.Contracts;
using Evtatec.Core.Events;
using Evtatec.Core.Notifications;
using Evtatec.Core.Time;
using NodaTime;

namespace Evtatec.Tests.Core;

public class NotificationRulesTests
{
    private static readonly Instant Now = Instant.FromUtc(2024, 1, 1, 0, 0);

    /// <summary>
    /// The start is given as local time, offset +1 and UTC instant, and the three agree for Berlin
    /// in winter.
    /// </summary>
    private static EventResponse Event(string zone, params AlertResponse[] alerts) => new(
        Guid.NewGuid(), "Wedding", null, "ring", new LocalDateTime(2023, 12, 1, 12, 0), zone, Offset.FromHours(1),
        Instant.FromUtc(2023, 12, 1, 11, 0), false, 1, alerts);

    private static AlertResponse Alert(AlertKind kind, long? value = null, TimeUnit? unit = null, bool dayBefore = false) =>
        new(Guid.NewGuid(), kind, value, unit, dayBefore, null, null);

    [Fact]
    public void Plans_keep_their_ids_across_re_plans_drop_unknown_zones_and_respect_the_maximum()
    {
        var events = new[]
        {
            Event("Europe/Berlin", Alert(AlertKind.Milestone, 100, TimeUnit.Days, true), Alert(AlertKind.Anniversary)),
            Event("Mars/Olympus", Alert(AlertKind.Milestone, 100, TimeUnit.Days)),
        };
        var options = new NotificationOptions("en", true);

        // Plans at most ten notifications.
        var plan = NotificationPlanner.Plan(events, options, DateTimeZoneProviders.Tzdb, Now, 10);
        var again = NotificationPlanner.Plan(events, options with { Language = "de" }, DateTimeZoneProviders.Tzdb, Now.Plus(Duration.FromMinutes(1)), 10);

        Assert.Equal(6, plan.Count); // day before + reached, and four anniversaries; Mars has no zone
        // Planning again a minute later and in German keeps the same ids, so the ids depend on
        // neither the text nor the exact now.
        Assert.Equal(plan.Select(p => p.Id), again.Select(p => p.Id));
        // Every planned item links to the Berlin event; the event in the unknown zone gets none.
        Assert.All(plan, p => Assert.Equal($"/event/{events[0].Id}", p.Content.Url));
        // The plan is ordered by fire time.
        Assert.Equal(plan.OrderBy(p => p.At).Select(p => p.Id), plan.Select(p => p.Id));
        // A maximum of two keeps the first two items of the full plan.
        Assert.Equal(plan.Take(2), NotificationPlanner.Plan(events, options, DateTimeZoneProviders.Tzdb, Now, 2));
    }

    [Fact]
    public void Texts_are_in_English_or_German_for_one_and_many_and_hide_the_name_on_request()
    {
        var start = DateTimeZoneProviders.Tzdb["Europe/Berlin"].AtStrictly(new LocalDateTime(2020, 1, 1, 0, 0));
        NotificationContent Text(string language, long value, FireKind kind, bool showName = true) =>
            NotificationTexts.Create(new NotificationOptions(language, showName), Guid.Empty, "Wedding", Guid.Empty,
                new AlertDefinition(AlertKind.Milestone, value, TimeUnit.Days, false), kind, Now, start);

        Assert.Equal("1 day – congratulations! 🎉", Text("en", 1, FireKind.Reached).Body);
        // Numbers are grouped by language: 1,000 in English and 1.000 in German. A value of 1 uses
        // the singular, "day" or "Tag".
        Assert.Equal("Tomorrow: 1,000 days", Text("en", 1000, FireKind.DayBefore).Body);
        Assert.Equal("1 Tag – herzlichen Glückwunsch! 🎉", Text("de", 1, FireKind.Reached).Body);
        Assert.Equal("Morgen: 1.000 Tage", Text("de", 1000, FireKind.DayBefore).Body);
        // When the name is hidden, the title falls back to the app name.
        Assert.Equal(("Wedding", "Evtatec"), (Text("en", 1, FireKind.Reached).Title, Text("en", 1, FireKind.Reached, false).Title));

        var anniversary = NotificationTexts.Create(new NotificationOptions("en", true), Guid.Empty, "Wedding", Guid.Empty,
            new AlertDefinition(AlertKind.Anniversary, null, null, false), FireKind.Reached, start.PlusHours(24 * 366 * 2).ToInstant(), start);
        Assert.StartsWith("2nd anniversary", anniversary.Body);
    }
}
