using Evtatec.Core.Contracts;
using Evtatec.Core.Jubilees;
using NodaTime;

namespace Evtatec.Shared.Services;

/// <summary>
/// One row of an event list, with the recognized jubilee that groups it under a heading. The grouping lives here
/// once and both event lists use it, so the two cannot drift out of step.
/// </summary>
/// <param name="Event">The event itself, with its stored wall-clock time and zone.</param>
/// <param name="Next">The first recognized jubilee at or after now, or the single most recently passed one; null when none is recognized.</param>
/// <param name="UpcomingAt">
/// The moment the event itself is next to occur, when it is still ahead of now: it gets its own group ahead of
/// the recognized jubilees rather than being folded into one of them. Null once it has passed.
/// </param>
public sealed record EventListEntry(EventResponse Event, JubileeSuggestion? Next, Instant? UpcomingAt)
{
    /// <summary>One row, grouped by the first recognized jubilee the event has not yet passed.</summary>
    public static EventListEntry Create(EventResponse item, Instant now)
    {
        ZonedDateTime start = Display.Start(item);
        // Asks for at most one suggestion; none gives null.
        JubileeSuggestion? next = JubileeSuggester.Suggest(start, now, 1).FirstOrDefault();
        // Only a start strictly after now sets UpcomingAt. A start equal to now counts as passed.
        return new EventListEntry(item, next, start.ToInstant() > now ? start.ToInstant() : null);
    }
}
