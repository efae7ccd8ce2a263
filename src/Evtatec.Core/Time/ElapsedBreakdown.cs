using NodaTime;

namespace Evtatec.Core.Time;

/// <summary>Whole years, months, weeks, days, hours, minutes and seconds. Each is whatever isn't a larger unit.</summary>
public sealed record ElapsedBreakdown(int Years, int Months, int Weeks, int Days, int Hours, int Minutes, int Seconds)
{
    /// <summary>
    /// Each field holds only what is left after the larger units; 10 days gives Weeks 1 and Days 3,
    /// where ElapsedTotals would give Weeks 1 and Days 10. Records compare by value, so any
    /// all-zero breakdown equals this instance.
    /// </summary>
    public static readonly ElapsedBreakdown Zero = new(0, 0, 0, 0, 0, 0, 0);
}

/// <summary>A whole number of each unit over a duration, each the whole count of that unit the duration spans.</summary>
/// <param name="Years">How many whole years.</param>
/// <param name="Months">How many whole months.</param>
/// <param name="Weeks">How many whole weeks.</param>
/// <param name="Days">How many whole days.</param>
/// <param name="Hours">How many whole hours.</param>
/// <param name="Minutes">How many whole minutes.</param>
/// <param name="Seconds">How many whole seconds.</param>
public sealed record ElapsedTotals(long Years, long Months, long Weeks, long Days, long Hours, long Minutes, long Seconds)
{
    /// <summary>Every unit at zero.</summary>
    public static readonly ElapsedTotals Zero = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>Selects the value for the supplied unit.</summary>
    /// <param name="unit">The unit to look up.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when <paramref name="unit"/> is not one of the supported values.
    /// </exception>
    public long Get(TimeUnit unit) => unit switch
    {
        TimeUnit.Years => Years,
        TimeUnit.Months => Months,
        TimeUnit.Weeks => Weeks,
        TimeUnit.Days => Days,
        TimeUnit.Hours => Hours,
        TimeUnit.Minutes => Minutes,
        TimeUnit.Seconds => Seconds,
        _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null),
    };
}
