using NodaTime;
using NodaTime.TimeZones;

namespace Evtatec.Core.Time;

/// <summary>How a wall-clock time relates to daylight-saving transitions in its zone.</summary>
public enum LocalTimeStatus
{
    /// <summary>Maps to exactly one instant.</summary>
    Unique,

    /// <summary>Occurs twice: the clocks went back. Two valid instants.</summary>
    Ambiguous,

    /// <summary>Doesn't exist at all: the clocks went forward past it.</summary>
    Skipped,
}

/// <param name="Earlier">The earliest instant the local time maps to; null when skipped.</param>
/// <param name="Later">The latest instant the local time maps to; equal to <paramref name="Earlier"/> when unique.</param>
/// <param name="SuggestedLocal">For a skipped time, the wall-clock time the lenient resolver shifts it to; null otherwise.</param>
public sealed record LocalTimeCheck(
    LocalTimeStatus Status,
    ZonedDateTime? Earlier,
    ZonedDateTime? Later,
    LocalDateTime? SuggestedLocal);

/// <summary>
/// Resolves the wall-clock dates and times the UI presents to exact instants in their zone. Stateless, thread-safe.
/// </summary>
public static class EventTime
{
    /// <summary>How to interpret a wall-clock time that does not map to a unique instant.</summary>
    public static readonly ZoneLocalMappingResolver LenientResolver = Resolvers.LenientResolver;

    /// <summary>Classifies a wall-clock time against a zone's daylight-saving transitions.</summary>
    public static LocalTimeCheck Check(LocalDateTime local, DateTimeZone zone)
    {
        var mapping = zone.MapLocal(local);
        // MapLocal yields 0, 1 or 2 instants, so the default arm covers only a skipped time. With
        // two instants, First is the earlier.
        return mapping.Count switch
        {
            1 => new LocalTimeCheck(LocalTimeStatus.Unique, mapping.First(), mapping.First(), null),
            2 => new LocalTimeCheck(LocalTimeStatus.Ambiguous, mapping.First(), mapping.Last(), null),
            _ => new LocalTimeCheck(LocalTimeStatus.Skipped, null, null, zone.ResolveLocal(local, LenientResolver).LocalDateTime),
        };
    }

    /// <summary>
    /// Attempts a strict resolution, returning false rather than a guess when the time doesn't exist. Used when
    /// saving an event, where a guessed instant would silently change what was entered.
    /// </summary>
    /// <param name="preferredOffset">
    /// The offset the event was resolved with previously, when known; disambiguates a duplicate time to the
    /// instant it was saved for, so it round-trips.
    /// </param>
    public static bool TryResolve(LocalDateTime local, DateTimeZone zone, Offset? preferredOffset, out ZonedDateTime result)
    {
        var mapping = zone.MapLocal(local);
        switch (mapping.Count)
        {
            case 1:
                result = mapping.First();
                return true;

            case 2:
                // A null preferredOffset never equals an Offset, so without a stored offset the
                // earlier instant is chosen.
                if (preferredOffset == mapping.Last().Offset)
                    result = mapping.Last();
                else
                    result = mapping.First(); // the earlier of the two, by default
                return true;

            // Only a skipped time reaches this arm. Result is then a default value and must not be
            // used.
            default:
                result = default;
                return false;
        }
    }

    /// <summary>
    /// Re-reads a stored wall-clock time and its recorded offset back into a zoned time. The stored wall-clock
    /// time goes through <see cref="ZoneLocalMapping"/> first; when no mapping has the stored offset, it is
    /// resolved leniently and <paramref name="offsetChanged"/> is set.
    /// </summary>
    public static ZonedDateTime Reresolve(LocalDateTime local, DateTimeZone zone, Offset storedOffset, out bool offsetChanged)
    {
        var mapping = zone.MapLocal(local);
        if (mapping.Count > 0)
        {
            // With one mapping, First and Last are the same instant, so this check alone decides
            // it.
            if (mapping.First().Offset == storedOffset)
            {
                offsetChanged = false;
                return mapping.First();
            }

            if (mapping.Last().Offset == storedOffset)
            {
                offsetChanged = false;
                return mapping.Last();
            }
        }

        // Either the stored wall-clock time no longer exists at all, or it resolves to a different offset than
        // the one it was saved at. Show what it resolves to now, but flag it.
        var resolved = zone.ResolveLocal(local, LenientResolver);
        // This is also set when the time still exists but at another offset, which happens when
        // the zone's rules have changed since saving.
        offsetChanged = true;
        return resolved;
    }

    /// <summary>Rebuilds a stored instant for editing; use only when its offset still matches the zone.</summary>
    public static ZonedDateTime FromStored(LocalDateTime local, DateTimeZone zone, Offset offset)
        => local.WithOffset(offset).InZone(zone);
}
