/*
 * Tests TimeCalculator, JubileeSuggester and AlertSchedule against Berlin times. Since NodaTime's
 * AtStrictly throws on a skipped or ambiguous local time, every local time the helpers build must
 * occur exactly once.
 */
using Evtatec.Core.Events;
using Evtatec.Core.Jubilees;
using Evtatec.Core.Time;
using NodaTime;

namespace Evtatec.Tests.Core;

public class TimeRulesTests
{
    private static readonly DateTimeZone Berlin = DateTimeZoneProviders.Tzdb["Europe/Berlin"];

    private static ZonedDateTime At(int y, int m, int d, int h = 0, int min = 0) => Berlin.AtStrictly(new LocalDateTime(y, m, d, h, min));

    private static Instant Now(int y, int m, int d, int h = 0, int min = 0) => At(y, m, d, h, min).ToInstant();

    [Fact]
    public void Calendar_units_count_wall_clock_days_across_a_DST_change_and_hours_count_real_time()
    {
        // Start and now are both at noon, on either side of the spring-forward change.
        var start = At(2024, 3, 30, 12);
        var now = Now(2024, 3, 31, 12);

        // Days count wall-clock days, giving one. Hours count real time, giving 23, because the
        // clock skipped an hour.
        Assert.Equal(1, TimeCalculator.CompletedUnits(start, now, TimeUnit.Days));
        Assert.Equal(23, TimeCalculator.CompletedUnits(start, now, TimeUnit.Hours));
        // RemainingUnits counts from now up to a future target.
        Assert.Equal(1, TimeCalculator.RemainingUnits(At(2024, 3, 31, 12), Now(2024, 3, 30, 12), TimeUnit.Days));
        // A now before the start counts zero completed units.
        Assert.Equal(0, TimeCalculator.CompletedUnits(start, Now(2024, 3, 1), TimeUnit.Days));
    }

    [Fact]
    public void Months_from_a_month_end_are_reached_on_the_last_day_of_a_shorter_month()
    {
        var start = At(2024, 1, 31, 10);

        // One month after 31 January is clamped to 29 February, a leap day. At 9:00 that month is
        // not yet complete because the start time is 10:00; at 10:00 it is.
        Assert.Equal(0, TimeCalculator.CompletedUnits(start, Now(2024, 2, 29, 9), TimeUnit.Months));
        Assert.Equal(1, TimeCalculator.CompletedUnits(start, Now(2024, 2, 29, 10), TimeUnit.Months));
        // From the last day of February to the last day of March counts as one month.
        Assert.Equal(1, TimeCalculator.RemainingUnits(At(2024, 3, 31, 10), Now(2024, 2, 29, 10), TimeUnit.Months));
    }

    [Fact]
    public void Breakdowns_split_into_years_months_weeks_days_and_clock()
    {
        var start = At(2020, 1, 1);

        // From 1 January 2020 to 11 March 2024 at 05:06: four years, two months, one week, three
        // days, five hours and six minutes.
        Assert.Equal(new ElapsedBreakdown(4, 2, 1, 3, 5, 6, 0), TimeCalculator.Breakdown(start, Now(2024, 3, 11, 5, 6)));
        // A now before the start gives the Zero breakdown.
        Assert.Equal(ElapsedBreakdown.Zero, TimeCalculator.Breakdown(start, Now(2019, 1, 1)));
        // From 1 May 09:00 to 3 June 12:00: one month, two days and three hours remain.
        Assert.Equal(new ElapsedBreakdown(0, 1, 0, 2, 3, 0, 0), TimeCalculator.RemainingBreakdown(At(2024, 6, 3, 12), Now(2024, 5, 1, 9)));
    }

    [Fact]
    public void Jubilees_count_up_from_the_past_and_down_to_the_future()
    {
        var now = Now(2024, 1, 1);

        // With the start about a month in the past, every suggestion counts up to a target still
        // ahead.
        var up = JubileeSuggester.Suggest(At(2023, 12, 1), now);
        Assert.NotEmpty(up);
        Assert.All(up, s => Assert.True(s.Target > now && !s.IsCountdown));
        // About 31 days have passed, so the day suggestions begin at 40.
        Assert.Equal([40, 50, 100, 250], JubileeSuggester.ForUnit(At(2023, 12, 1), now, TimeUnit.Days).Select(s => s.Value));
        Assert.Equal(up.OrderBy(s => s.Target), up);

        var down = JubileeSuggester.ForUnit(At(2024, 4, 10), now, TimeUnit.Days).ToList();
        // The start lies 100 days ahead, so the suggestions count down, to 90 days and then 75.
        Assert.Equal([90, 75], down.Select(s => s.Value));
        Assert.All(down, s => Assert.True(s.IsCountdown && s.Target > now));

        Assert.True(JubileeSuggester.IsVeryRound(250));
        Assert.False(JubileeSuggester.IsVeryRound(260));
    }

    [Fact]
    public void Alerts_fire_the_day_before_then_when_reached_and_anniversaries_every_year()
    {
        var start = At(2024, 1, 1, 12);
        var milestone = new AlertDefinition(AlertKind.Milestone, 100, TimeUnit.Days, true);
        var target = At(2024, 4, 10, 12).ToInstant();

        // 100 days from the start lands at noon on 10 April; with day-before set, the first fire
        // is 24 hours earlier.
        var first = AlertSchedule.NextFire(milestone, start, Now(2024, 2, 1))!;
        Assert.Equal((FireKind.DayBefore, target - Duration.FromHours(24)), (first.Kind, first.At));
        // Asking again from a fire's own instant gives the next fire, and nothing follows once the
        // target is reached.
        var second = AlertSchedule.NextFire(milestone, start, first.At)!;
        Assert.Equal((FireKind.Reached, target), (second.Kind, second.At));
        Assert.Null(AlertSchedule.NextFire(milestone, start, target));

        var anniversary = new AlertDefinition(AlertKind.Anniversary, null, null, false);
        // Anniversaries fire each year at the start's local time. At 11:00 on the day, noon of the
        // same day is still ahead.
        Assert.Equal(Now(2030, 1, 1, 12), AlertSchedule.NextFire(anniversary, start, Now(2029, 6, 1))!.At);
        Assert.Equal(Now(2029, 1, 1, 12), AlertSchedule.NextFire(anniversary, start, Now(2029, 1, 1, 11))!.At);
    }
}
