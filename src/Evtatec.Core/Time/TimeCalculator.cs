/*
 * Measures the time between an event start and a given instant, as elapsed or remaining whole
 * units, as per-unit totals, and as a breakdown from years down to seconds. Days, weeks, months
 * and years are added to the start's local date-time and then resolved back in its zone. Hours,
 * minutes and seconds are added as exact durations. Calendar counts begin with a Period estimate
 * on local date-times and are then stepped down or up against the resolved instants. The
 * breakdowns build on those counts: whole months first, then whole days from the month anchor,
 * then leftover seconds.
 */
using NodaTime;

namespace Evtatec.Core.Time;

/// <summary>The elapsed duration since an event start, in whole calendar units and as overall totals.</summary>
public static class TimeCalculator
{
    /// <summary>The instant <paramref name="count"/> calendar-aware units are reached from <paramref name="start" />.</summary>
    public static Instant InstantOf(ZonedDateTime start, long count, TimeUnit unit)
    {
        // Negative counts are rejected. The backward direction goes through InstantBefore, which
        // negates the count before calling Shift.
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        return Shift(start, count, unit);
    }

    /// <summary>The instant <paramref name="count"/> calendar-aware units lie <i>before</i> <paramref name="start" />.</summary>
    public static Instant InstantBefore(ZonedDateTime start, long count, TimeUnit unit)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        return Shift(start, -count, unit);
    }

    /// <summary>How many whole units lie between <paramref name="start" /> and <paramref name="now" />; <c>0</c> before the start.</summary>
    public static long CompletedUnits(ZonedDateTime start, Instant now, TimeUnit unit)
    {
        var startInstant = start.ToInstant();
        if (now < startInstant)
        {
            return 0;
        }

        // Ticks are divided with truncation, so 5,399 elapsed seconds give 1 whole hour.
        if (!unit.IsCalendarUnit())
        {
            // Hours, minutes and seconds are constant lengths.
            return (now - startInstant).BclCompatibleTicks / TicksPerUnit(unit);
        }

        // The estimate compares local date-times, but the answer must hold for resolved instants,
        // so it can be off in either direction. The two loops below correct it.
        var count = EstimateCalendarUnits(start, now, unit);
        while (count > 0 && InstantOf(start, count, unit) > now)
        {
            count--;
        }

        // On exit InstantOf(count) <= now < InstantOf(count + 1), so the count is the largest
        // number of whole units already reached.
        while (InstantOf(start, count + 1, unit) <= now)
        {
            count++;
        }

        return count;
    }

    /// <summary>How many whole units lie between <paramref name="now" /> and <paramref name="start" />; <c>0</c> once the start is passed.</summary>
    public static long RemainingUnits(ZonedDateTime start, Instant now, TimeUnit unit)
    {
        var startInstant = start.ToInstant();
        // Only a strictly later now returns early. At the start itself the code below still yields
        // 0, because one unit before the start lies before now.
        if (now > startInstant)
        {
            return 0;
        }

        if (!unit.IsCalendarUnit())
        {
            return (startInstant - now).BclCompatibleTicks / TicksPerUnit(unit);
        }

        var count = EstimateRemainingCalendarUnits(start, now, unit);
        while (count > 0 && InstantBefore(start, count, unit) < now)
        {
            count--;
        }

        // On exit InstantBefore(count) >= now > InstantBefore(count + 1), so the count is the
        // number of whole units that still fit between now and the start.
        while (InstantBefore(start, count + 1, unit) >= now)
        {
            count++;
        }

        return count;
    }

    /// <summary>Completed totals per unit for the "Time elapsed" display.</summary>
    public static ElapsedTotals Totals(ZonedDateTime start, Instant now) =>
        new(
            CompletedUnits(start, now, TimeUnit.Years),
            CompletedUnits(start, now, TimeUnit.Months),
            CompletedUnits(start, now, TimeUnit.Weeks),
            CompletedUnits(start, now, TimeUnit.Days),
            CompletedUnits(start, now, TimeUnit.Hours),
            CompletedUnits(start, now, TimeUnit.Minutes),
            CompletedUnits(start, now, TimeUnit.Seconds));

    /// <summary>Remaining totals per unit for the countdown display.</summary>
    public static ElapsedTotals RemainingTotals(ZonedDateTime start, Instant now) =>
        new(
            RemainingUnits(start, now, TimeUnit.Years),
            RemainingUnits(start, now, TimeUnit.Months),
            RemainingUnits(start, now, TimeUnit.Weeks),
            RemainingUnits(start, now, TimeUnit.Days),
            RemainingUnits(start, now, TimeUnit.Hours),
            RemainingUnits(start, now, TimeUnit.Minutes),
            RemainingUnits(start, now, TimeUnit.Seconds));

    /// <summary>The elapsed duration decomposed into years, months, weeks, days and time-of-day.</summary>
    public static ElapsedBreakdown Breakdown(ZonedDateTime start, Instant now)
    {
        if (now < start.ToInstant())
        {
            return ElapsedBreakdown.Zero;
        }

        // Whole months come first. The anchor below is the start's local date-time moved forward
        // by them, and the checked cast throws OverflowException beyond int range.
        var totalMonths = CompletedUnits(start, now, TimeUnit.Months);
        var anchor = start.LocalDateTime.PlusMonths(checked((int)totalMonths));
        // The day estimate compares local date-times and is clamped so it never goes below zero
        // before the correction loops.
        var remainingDays = Math.Max(0, Period.Between(anchor, now.InZone(start.Zone).LocalDateTime, PeriodUnits.Days).Days);
        while (remainingDays > 0 && ResolveLocal(start.Zone, anchor.PlusDays((int)remainingDays)) > now)
        {
            remainingDays--;
        }

        // On exit, the anchor plus remainingDays resolves at or before now, and one more day would
        // resolve after now.
        while (ResolveLocal(start.Zone, anchor.PlusDays((int)remainingDays + 1)) <= now)
        {
            remainingDays++;
        }

        // When nothing has been counted, the exact start instant is used instead of re-resolving
        // its local date-time through the lenient resolver, so the seconds run from the true
        // start.
        var countedTo = totalMonths == 0 && remainingDays == 0
            ? start.ToInstant()
            : ResolveLocal(start.Zone, anchor.PlusDays((int)remainingDays));
        // Leftover time is truncated to whole seconds.
        var seconds = (now - countedTo).BclCompatibleTicks / NodaConstants.TicksPerSecond;

        // Example: 14 months, 10 days and 3,725 seconds give 1 year, 2 months, 1 week, 3 days, 1
        // hour, 2 minutes and 5 seconds.
        return new ElapsedBreakdown(
            (int)(totalMonths / 12),
            (int)(totalMonths % 12),
            (int)(remainingDays / 7),
            (int)(remainingDays % 7),
            (int)(seconds / 3600),
            (int)(seconds % 3600 / 60),
            (int)(seconds % 60));
    }

    /// <summary>The remaining duration decomposed like <see cref="Breakdown" />.</summary>
    public static ElapsedBreakdown RemainingBreakdown(ZonedDateTime start, Instant now)
    {
        // Unlike RemainingUnits, this also returns zero when now equals the start.
        if (now >= start.ToInstant())
        {
            return ElapsedBreakdown.Zero;
        }

        // Mirrors Breakdown around the start instant, symmetric with RemainingUnits:
        // whole months remain before `anchor` (the start calendar-shifted into the past),
        // then whole days until the anchor, then the seconds in between.
        var totalMonths = RemainingUnits(start, now, TimeUnit.Months);
        var anchor = start.LocalDateTime.PlusMonths(-checked((int)totalMonths));
        var remainingDays = Math.Max(0, Period.Between(now.InZone(start.Zone).LocalDateTime, anchor, PeriodUnits.Days).Days);
        // Days are stepped back from the anchor, so a larger count lies further in the past. On
        // exit, the anchor minus remainingDays resolves at or after now.
        while (remainingDays > 0 && ResolveLocal(start.Zone, anchor.PlusDays(-(int)remainingDays)) < now)
        {
            remainingDays--;
        }

        while (ResolveLocal(start.Zone, anchor.PlusDays(-((int)remainingDays + 1))) >= now)
        {
            remainingDays++;
        }

        var countedTo = totalMonths == 0 && remainingDays == 0
            ? start.ToInstant()
            : ResolveLocal(start.Zone, anchor.PlusDays(-(int)remainingDays));
        // Seconds run from now up to the last counted point and are truncated.
        var seconds = (countedTo - now).BclCompatibleTicks / NodaConstants.TicksPerSecond;

        return new ElapsedBreakdown(
            (int)(totalMonths / 12),
            (int)(totalMonths % 12),
            (int)(remainingDays / 7),
            (int)(remainingDays % 7),
            (int)(seconds / 3600),
            (int)(seconds % 3600 / 60),
            (int)(seconds % 60));
    }

    /// <summary>The real time until <paramref name="start" />; <see cref="Duration.Zero" /> once reached or passed.</summary>
    public static Duration Until(ZonedDateTime start, Instant now)
    {
        var remaining = start.ToInstant() - now;
        // A start equal to or before now clamps to Duration.Zero rather than giving a negative
        // span.
        return remaining > Duration.Zero ? remaining : Duration.Zero;
    }

    private static Instant Shift(ZonedDateTime start, long count, TimeUnit unit)
    {
        // A zero count returns the exact start instant and skips local re-resolution.
        if (count == 0)
        {
            return start.ToInstant();
        }

        // Calendar units add to the local date-time, so one day after 10:00 is 10:00 the next day
        // even across an offset change. Clock units add an exact duration. The checked casts throw
        // OverflowException for counts beyond int range.
        return unit switch
        {
            TimeUnit.Years => ResolveLocal(start.Zone, start.LocalDateTime.PlusYears(checked((int)count))),
            TimeUnit.Months => ResolveLocal(start.Zone, start.LocalDateTime.PlusMonths(checked((int)count))),
            TimeUnit.Weeks => ResolveLocal(start.Zone, start.LocalDateTime.PlusWeeks(checked((int)count))),
            TimeUnit.Days => ResolveLocal(start.Zone, start.LocalDateTime.PlusDays(checked((int)count))),
            TimeUnit.Hours => start.ToInstant().Plus(Duration.FromHours(count)),
            TimeUnit.Minutes => start.ToInstant().Plus(Duration.FromMinutes(count)),
            TimeUnit.Seconds => start.ToInstant().Plus(Duration.FromSeconds(count)),
            _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null),
        };
    }

    /// <summary>
    /// Every calendar shift in this class resolves local date-times through
    /// EventTime.LenientResolver, so skipped or ambiguous local times still produce a single
    /// instant.
    /// </summary>
    private static Instant ResolveLocal(DateTimeZone zone, LocalDateTime local) => zone.ResolveLocal(local, EventTime.LenientResolver).ToInstant();

    private static long EstimateCalendarUnits(ZonedDateTime start, Instant now, TimeUnit unit)
    {
        // Now is converted into the start's zone so that Period compares two local date-times in
        // the same zone. The result is only a starting point for the correction loops.
        var localNow = now.InZone(start.Zone).LocalDateTime;
        var diff = unit switch
        {
            TimeUnit.Years => Period.Between(start.LocalDateTime, localNow, PeriodUnits.Years).Years,
            TimeUnit.Months => Period.Between(start.LocalDateTime, localNow, PeriodUnits.Months).Months,
            TimeUnit.Weeks => Period.Between(start.LocalDateTime, localNow, PeriodUnits.Weeks).Weeks,
            TimeUnit.Days => Period.Between(start.LocalDateTime, localNow, PeriodUnits.Days).Days,
            _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null),
        };
        // Negative differences are clamped so the correction loops start from zero.
        return Math.Max(0, diff);
    }

    private static long EstimateRemainingCalendarUnits(ZonedDateTime start, Instant now, TimeUnit unit)
    {
        // Same as the elapsed estimate with the arguments reversed, measuring from now's local
        // date-time forward to the start's.
        var localNow = now.InZone(start.Zone).LocalDateTime;
        var diff = unit switch
        {
            TimeUnit.Years => Period.Between(localNow, start.LocalDateTime, PeriodUnits.Years).Years,
            TimeUnit.Months => Period.Between(localNow, start.LocalDateTime, PeriodUnits.Months).Months,
            TimeUnit.Weeks => Period.Between(localNow, start.LocalDateTime, PeriodUnits.Weeks).Weeks,
            TimeUnit.Days => Period.Between(localNow, start.LocalDateTime, PeriodUnits.Days).Days,
            _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null),
        };
        return Math.Max(0, diff);
    }

    /// <summary>
    /// Only the constant-length units have a tick size. Calendar units throw here, so callers check
    /// IsCalendarUnit first.
    /// </summary>
    private static long TicksPerUnit(TimeUnit unit) =>
        unit switch
        {
            TimeUnit.Hours => NodaConstants.TicksPerHour,
            TimeUnit.Minutes => NodaConstants.TicksPerMinute,
            TimeUnit.Seconds => NodaConstants.TicksPerSecond,
            _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null),
        };
}
