using Evtatec.Core.Time;
using NodaTime;

namespace Evtatec.Core.Jubilees;

/// <summary>
/// Fixed round numbers offered for quick setup.
/// </summary>
public static class QuickAddPresets
{
    /// <summary>Popular milestones, counted up from the date.</summary>
    public static IReadOnlyList<(long Value, TimeUnit Unit)> All { get; } =
    [
        (1000, TimeUnit.Days),
        (100, TimeUnit.Months),
        (500, TimeUnit.Weeks),
        (10000, TimeUnit.Hours),
        (365, TimeUnit.Days),
        (250, TimeUnit.Months),
    ];

    /// <summary>Round numbers counted down to the date.</summary>
    public static IReadOnlyList<(long Value, TimeUnit Unit)> Countdown { get; } =
    [
        (1000, TimeUnit.Days),
        (365, TimeUnit.Days),
        (100, TimeUnit.Days),
        (1000, TimeUnit.Hours),
        (1_000_000, TimeUnit.Seconds),
        (10_000, TimeUnit.Minutes),
    ];

    /// <summary>
    /// The count-up presets still ahead, as suggestions — "+N unit" from the date.
    /// </summary>
    public static IReadOnlyList<JubileeSuggestion> Upcoming(ZonedDateTime start, Instant now)
        => All.Select(p => new JubileeSuggestion(p.Unit, p.Value, TimeCalculator.InstantOf(start, p.Value, p.Unit), JubileeSuggester.IsVeryRound(p.Value)))
            .Where(s => s.Target > now)
            .ToList();

    /// <summary>
    /// The countdown presets still ahead, as suggestions — "N unit" to go from the date.
    /// </summary>
    public static IReadOnlyList<JubileeSuggestion> UpcomingCountdown(ZonedDateTime start, Instant now)
        => Countdown.Select(p => new JubileeSuggestion(p.Unit, p.Value, TimeCalculator.InstantBefore(start, p.Value, p.Unit), JubileeSuggester.IsVeryRound(p.Value), true))
            .Where(s => s.Target > now)
            .ToList();
}
