using Evtatec.Core.Contracts;
using Evtatec.Core.Jubilees;
using Evtatec.Core.Time;
using Evtatec.Shared.Localization;
using Microsoft.Extensions.Localization;
using NodaTime;
using NodaTime.Text;

namespace Evtatec.Shared.Services;

/// <summary>The culture formatting and unit labels every screen uses.</summary>
public static class Display
{
    /// <summary>Units for unit-based presentations, largest first.</summary>
    public static IReadOnlyList<TimeUnit> CounterUnits { get; } =
    [
        TimeUnit.Days,
        TimeUnit.Hours,
        TimeUnit.Minutes,
        TimeUnit.Seconds,
    ];

    /// <summary>Formats a number in the current culture.</summary>
    public static string Number(long value) => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Formats a unit with English-grammar plural selection.</summary>
    public static string Unit(IStringLocalizer<AppStrings> l, TimeUnit unit, long value)
        => l[$"Unit_{unit}_{(value == 1 ? "One" : "Other")}"];

    /// <summary>Formats a quantity and its unit.</summary>
    public static string Quantity(IStringLocalizer<AppStrings> l, long value, TimeUnit unit)
        => $"{Number(value)} {Unit(l, unit, value)}";

    /// <summary>Formats a jubilee value, adding the countdown direction when counting down.</summary>
    public static string Jubilee(IStringLocalizer<AppStrings> l, long value, TimeUnit unit, bool countdown)
    {
        // Only a countdown gets the direction wording; elapsed values are the bare quantity.
        if (!countdown)
        {
            return Quantity(l, value, unit);
        }

        // Resource keys are singular only for exactly 1. Zero and every other value use the Other
        // form, for example Unit_Days_Other.
        return l["Countdown_Quantity", Quantity(l, value, unit)];
    }

    /// <summary>Formats the largest rounded unit for a recent or forthcoming start, with inline countdown direction when the start is ahead.</summary>
    public static string LargestUnit(IStringLocalizer<AppStrings> l, ZonedDateTime start, Instant now)
    {
        // Walks from days down and returns the first unit with a non-zero value. Seconds are
        // returned even when zero.
        Instant target = start.ToInstant();
        // A start equal to now counts as passed, not as a countdown.
        bool countdown = now < target;
        foreach (TimeUnit unit in CounterUnits)
        {
            long value = countdown
                ? TimeCalculator.RemainingUnits(start, now, unit)
                : TimeCalculator.CompletedUnits(start, now, unit);
            if (value > 0 || unit == TimeUnit.Seconds)
            {
                return countdown
                    ? l["Countdown_QuantityInline", Quantity(l, value, unit)]
                    : Quantity(l, value, unit);
            }
        }

        // Reached only if CounterUnits lacks Seconds.
        return string.Empty;
    }

    /// <summary>The instant an event starts, in the zone it was chosen in.</summary>
    public static ZonedDateTime Start(EventResponse e) => EventTime.FromStored(e.LocalDateTime, DateTimeZoneProviders.Tzdb[e.TimeZoneId], e.Offset);

    /// <summary>Displays a local start as a human date and time.</summary>
    public static string Moment(LocalDateTime local)
    {
        // The date pattern is custom per language, while the time uses the culture's short time
        // pattern.
        DateTime date = local.ToDateTimeUnspecified();
        return date.ToString(DatePattern, System.Globalization.CultureInfo.CurrentCulture) + " · " + date.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>Displays a human local date in the current culture.</summary>
    public static string Date(LocalDate date) => date.ToDateTimeUnspecified().ToString(DatePattern, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Native human date pattern for the supported cultures.</summary>
    private static string DatePattern => System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "de"
        ? "d. MMM yyyy"
        : "MMM d, yyyy";

    /// <summary>Displays a time of day in the current culture.</summary>
    public static string Time(LocalTime time) => time.ToString("t", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Explicit exact child-jubilee timing with seconds when the local value has them.</summary>
    public static string ExactTime(LocalTime time) => time.ToString(time.Second == 0 ? "t" : "T", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The proof used only when the explicit child option is enabled.</summary>
    public static string Exact(Instant instant, DateTimeZone zone)
    {
        // The instant is shown as the wall-clock time in the given zone.
        LocalDateTime local = instant.InZone(zone).LocalDateTime;
        return Date(local.Date) + " · " + ExactTime(local.TimeOfDay);
    }

    /// <summary>A compact ISO UTC offset such as +02:00.</summary>
    public static string UtcOffset(Offset offset) => OffsetPattern.CreateWithInvariantCulture("+HH:mm").Format(offset);

    /// <summary>A culture-formatted day difference between two instants in the display zone.</summary>
    public static string RelativeDays(IStringLocalizer<AppStrings> l, Instant target, Instant now, DateTimeZone zone)
    {
        // This counts calendar dates in the zone, not 24-hour spans. For example, 23:00 to 01:00
        // the next day is 1, which reads as Tomorrow.
        int days = Period.Between(now.InZone(zone).Date, target.InZone(zone).Date, PeriodUnits.Days).Days;
        // Targets on earlier dates also read as Today.
        return days switch
        {
            <= 0 => l["Relative_Today"],
            1 => l["Relative_Tomorrow"],
            _ => l["Relative_InDays", Number(days)],
        };
    }
}
