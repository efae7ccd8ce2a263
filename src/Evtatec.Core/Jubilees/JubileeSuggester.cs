using Evtatec.Core.Time;
using NodaTime;

namespace Evtatec.Core.Jubilees;

/// <summary>
/// A future round number the user might count towards.
/// </summary>
/// <remarks>
/// Suggestions are always in the future (or for countdowns, in the future of counting down).
/// </remarks>
public sealed record JubileeSuggestion(
    TimeUnit Unit,
    long Value,
    Instant Target,
    bool IsVeryRound,
    bool IsCountdown = false);

public static class JubileeSuggester
{
    /// <summary>Do not suggest anything that would be reached before now plus this.</summary>
    public static readonly Duration MinimumLead = Duration.FromHours(1);
    
    /// <summary>Do not suggest anything further away than this.</summary>
    public static readonly Duration MaximumHorizon = Duration.FromDays(36525);

    /// <summary>
    /// The most interesting round numbers in each unit, merged and ordered by when they are reached.
    /// Past events yield milestones <i>coming up</i>; future events yield one <i>counting down</i>.
    /// </summary>
    public static IReadOnlyList<JubileeSuggestion> Suggest(ZonedDateTime start, Instant now, int maxResults = 6)
        => AllUnits.SelectMany(unit => ForUnit(start, now, unit))
            .OrderBy(s => s.Target)
            .ThenBy(s => s.Unit)
            .Take(maxResults)
            .ToList();

    /// <summary>
    /// The first very round number per unit, ordered by when it is reached.
    /// </summary>
    public static IReadOnlyList<JubileeSuggestion> VeryRound(ZonedDateTime start, Instant now)
        => AllUnits.Select(unit => ForUnit(start, now, unit).FirstOrDefault(s => s.IsVeryRound))
            .OfType<JubileeSuggestion>()
            .OrderBy(s => s.Target)
            .ToList();

    /// <summary>
    /// Round numbers in a single unit: counting up from a start in the past, or counting down to a start in the future.
    /// </summary>
    public static IEnumerable<JubileeSuggestion> ForUnit(ZonedDateTime start, Instant now, TimeUnit unit)
        => now < start.ToInstant()
            ? CountdownForUnit(start, now, unit)
            : CountUpForUnit(start, now, unit);

    public static bool IsRound(long value) => value > 0 && (value % 10 == 0 || value % 25 == 0);

    /// <summary>A single leading digit followed by zeros (20, 300), or a multiple of 25 followed by zeros below the
    /// leading power of ten (75, 250, 750).</summary>
    public static bool IsVeryRound(long value)
    {
        // Also required below: under 10 the leading power stays 1, leading / 10 is 0 and the
        // modulo would divide by zero.
        if (value < 10) return false;

        var leading = 1L;
        while (leading <= value / 10) leading *= 10;
        // E.g. 750: leading is 100 and 750 % 250 == 0, so true; 120 fails both tests.
        return value % leading == 0 || value % (leading / 10 * 25) == 0;
    }

    private static IEnumerable<JubileeSuggestion> CountUpForUnit(ZonedDateTime start, Instant now, TimeUnit unit)
    {
        var completed = TimeCalculator.CompletedUnits(start, now, unit);

        // Steps too small for the count so far give crowded numbers; steps far beyond it give numbers too distant.
        var minStep = Math.Max(10, completed / 200);
        // E.g. 5000 completed allows steps from 25 up to 50000; 3 completed allows up to 100.
        var maxStep = 10 * Math.Max(completed, 10);

        var lead = now.Plus(MinimumLead);
        var horizon = now.Plus(MaximumHorizon);

        var seen = new HashSet<long>();
        var results = new List<JubileeSuggestion>();
        foreach (var step in Steps())
        {
            if (step > maxStep) break;
            if (step < minStep) continue;

            // Strictly above the count so far: 37 completed with step 25 gives 50, and exactly 50
            // gives 75.
            var next = (completed / step + 1) * step;
            // Steps often meet on one number (95 gives 100 for steps 10, 25 and 100); the smallest
            // step keeps it.
            if (!seen.Add(next)) continue;

            var target = TimeCalculator.InstantOf(start, next, unit);
            // Skip rather than stop: a number inside the lead is dropped, but a larger step can
            // still land further out.
            if (target < lead || target > horizon) continue;

            results.Add(new JubileeSuggestion(unit, next, target, IsVeryRound(next)));
        }

        return results.OrderBy(s => s.Value);
    }

    /// <summary>
    /// The round numbers still to be counted down before the event, nearest first. Steps larger than the count left
    /// are not used.
    /// </summary>
    private static IEnumerable<JubileeSuggestion> CountdownForUnit(ZonedDateTime start, Instant now, TimeUnit unit)
    {
        var remaining = TimeCalculator.RemainingUnits(start, now, unit);

        var minStep = Math.Max(10, remaining / 200);

        var lead = now.Plus(MinimumLead);
        var horizon = now.Plus(MaximumHorizon);

        var seen = new HashSet<long>();
        var results = new List<JubileeSuggestion>();
        foreach (var step in Steps())
        {
            if (step > remaining) break;
            if (step < minStep) continue;

            // Rounded down to the step: 437 remaining with step 100 gives 400.
            var counting = remaining / step * step;
            var point = TimeCalculator.InstantBefore(start, counting, unit);

            // Too close to now: fall back to the next lower multiple.
            if (point < lead)
            {
                counting -= step;
                if (counting <= 0) continue;
                point = TimeCalculator.InstantBefore(start, counting, unit);
            }

            // Checked after the fallback, so duplicates and a fallback still inside the lead are
            // both dropped.
            if (!seen.Add(counting) || point < lead || point > horizon) continue;

            results.Add(new JubileeSuggestion(unit, counting, point, IsVeryRound(counting), true));
        }

        return results.OrderByDescending(s => s.Value);
    }

    /// <summary>Step sizes to round to: powers of ten, each followed by two and a half times itself.</summary>
    private static IEnumerable<long> Steps()
    {
        // Stops at 10^17, so both the step of 2.5 × 10^17 and the final power * 10 still fit in a
        // long.
        for (var power = 10L; power <= 100_000_000_000_000_000L; power *= 10)
        {
            yield return power;
            yield return power / 10 * 25;
        }
    }

    private static readonly TimeUnit[] AllUnits =
        Enum.GetValues<TimeUnit>();
}
