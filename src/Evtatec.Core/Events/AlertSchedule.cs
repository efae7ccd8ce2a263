using Evtatec.Core.Time;
using NodaTime;

namespace Evtatec.Core.Events;

/// <summary>Turns an alert definition into the instant it should fire.</summary>
public static class AlertSchedule
{
    /// <summary>
    /// An elapsed 24 hours, not a calendar day: across a daylight-saving change the reminder is an
    /// hour off the target's local time.
    /// </summary>
    public static readonly Duration DayBeforeLead = Duration.FromHours(24);

    /// <summary>
    /// The instant the alert is anchored to. For an <see cref="AlertKind.Anniversary"/> this is not one instant but a
    /// series of them, one per year — see <see cref="NextFire"/> instead.
    /// </summary>
    public static Instant? TargetOf(AlertDefinition alert, ZonedDateTime start) => alert.Kind switch
    {
        AlertKind.Milestone when alert.Value is > 0 and var v && alert.Unit is { } unit
            => TimeCalculator.InstantOf(start, v, unit),
        AlertKind.Countdown when alert.Value is > 0 and var v && alert.Unit is { } unit
            => TimeCalculator.InstantBefore(start, v, unit),
        AlertKind.EventStart => start.ToInstant(),
        _ => null,
    };

    /// <summary>
    /// The next thing this alert should do after <paramref name="after"/>. An anniversary simply fires every year, with
    /// nothing to retire: the age it would announce next year is a different number each time.
    /// </summary>
    public static AlertFire? NextFire(AlertDefinition alert, ZonedDateTime start, Instant after)
    {
        if (alert.Kind == AlertKind.Anniversary)
        {
            // There is always a previous anniversary, and it may be this year: skipping it would mean an alert that only
            // ever fires a year from now.
            var previous = Math.Max(1, TimeCalculator.CompletedUnits(start, after, TimeUnit.Years));
            // Tries three consecutive anniversaries and returns the first with anything still
            // after the given instant, its day-before reminder first.
            for (var year = previous; year <= previous + 2; year++)
            {
                var fire = FirstFireAfter(alert, TimeCalculator.InstantOf(start, year, TimeUnit.Years), after);
                if (fire is not null) return fire;
            }
            return null;
        }

        // A milestone or countdown without a positive value and a unit, or any other kind, has no
        // target and never fires.
        if (TargetOf(alert, start) is not { } target) return null;

        return FirstFireAfter(alert, target, after);
    }

    private static AlertFire? FirstFireAfter(AlertDefinition alert, Instant target, Instant after)
    {
        if (alert.RemindDayBefore)
        {
            var dayBefore = target - DayBeforeLead;
            if (dayBefore > after) return new AlertFire(dayBefore, FireKind.DayBefore, target);
        }

        // Only strictly later, so passing the instant of the last fire never returns that fire
        // again.
        return target > after ? new AlertFire(target, FireKind.Reached, target) : null;
    }
}
