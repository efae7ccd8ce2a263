namespace Evtatec.Core.Time;

/// <summary>Helpers for <see cref="TimeUnit" />.</summary>
public static class TimeUnitExtensions
{
    /// <summary>Whether the unit is calendar-aware (years, months, weeks, days) rather than a constant length.</summary>
    public static bool IsCalendarUnit(this TimeUnit unit) => unit is TimeUnit.Years or TimeUnit.Months or TimeUnit.Weeks or TimeUnit.Days;
}
