using System.Globalization;
using NodaTime;

namespace Evtatec.Shared.Services;

/// <summary>Orders and filters the event list. Pure, so the sort modes and matching are testable without a host.</summary>
public static class EventList
{
    /// <summary>Next upcoming first, then by name; rows with nothing upcoming come last.</summary>
    public const string SortNext = "next";

    /// <summary>Alphabetical by name.</summary>
    public const string SortName = "name";

    /// <summary>By the occasion's own instant.</summary>
    public const string SortDate = "date";

    /// <summary>In the order the entries come in.</summary>
    public const string SortCreated = "created";

    /// <summary>The list offers a search from this many events on.</summary>
    public const int SearchFrom = 8;

    /// <summary>The sort modes, in the order the picker offers them.</summary>
    public static IReadOnlyList<string> Sorts { get; } = [SortNext, SortName, SortDate, SortCreated];

    /// <summary>Filters to a query first, then orders.</summary>
    /// <remarks>Matching ignores case and accents, in name and description.</remarks>
    public static IReadOnlyList<EventListEntry> Arrange(IEnumerable<EventListEntry> entries, string sort, string? query, CultureInfo culture)
    {
        // Name sorting uses culture rules and ignores case.
        var comparer = StringComparer.Create(culture, ignoreCase: true);
        var rows = entries;

        // A query that is empty or only whitespace does not filter.
        if (!string.IsNullOrWhiteSpace(query))
        {
            var term = query.Trim();
            // IgnoreNonSpace drops accents, so "jose" matches "José". A null description never
            // matches.
            rows = rows.Where(e => Contains(e.Event.Name, term, culture) || Contains(e.Event.Description, term, culture));
        }

        // Any unrecognised sort value falls back to SortNext. SortCreated keeps the input order
        // unchanged.
        IEnumerable<EventListEntry> ordered = sort switch
        {
            SortName => rows.OrderBy(e => e.Event.Name, comparer),
            SortDate => rows.OrderBy(e => e.Event.Instant),
            SortCreated => rows,
            _ => rows.OrderBy(e => e.UpcomingAt ?? Instant.MaxValue).ThenBy(e => e.Event.Name, comparer),
        };

        // OrderBy is stable, so ties keep their input order.
        return ordered.ToList();
    }

    private static bool Contains(string? text, string query, CultureInfo culture) =>
        text is not null && culture.CompareInfo.IndexOf(text, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
}
