using Evtatec.Core.Contracts;
using Evtatec.Core.Events;
using Evtatec.Core.Time;
using NodaTime;

namespace Evtatec.Core.Notifications;

/// <summary>One notification the server should deliver: when, and what it says.</summary>
public sealed record PlannedNotification(string Id, Instant At, NotificationContent Content);

/// <summary>Notification output options; they change only the text, never the planned times or identities.</summary>
public sealed record NotificationOptions(string Language, bool ShowEventName);

/// <summary>The persistence-free decision of which notifications fall due next.</summary>
public static class NotificationPlanner
{
    /// <summary>How many upcoming occurrences are planned per alert.</summary>
    public const int FiresPerAlert = 4;

    /// <summary>
    /// Plans up to <paramref name="max"/> upcoming notifications across <paramref name="events"/>, ordered by
    /// time and then id. Ids depend only on the alert, the target and the kind, so they stay the same across re-plans.
    /// </summary>
    public static IReadOnlyList<PlannedNotification> Plan(IEnumerable<EventResponse> events, NotificationOptions options, IDateTimeZoneProvider zones, Instant now, int max)
    {
        var planned = new List<PlannedNotification>();
        foreach (var response in events)
        {
            // An unloadable zone drops the event's notifications.
            var zone = zones.GetZoneOrNull(response.TimeZoneId);
            if (zone is null)
            {
                continue;
            }

            var start = EventTime.FromStored(response.LocalDateTime, zone, response.Offset);
            foreach (var alert in response.Alerts)
            {
                // Only kind, value, unit and the eve flag carry over into scheduling and texts.
                var definition = new AlertDefinition(alert.Kind, alert.Value, alert.Unit, alert.RemindDayBefore);
                // Each successive occurrence is searched from the previous one.
                var cursor = now;
                // At most FiresPerAlert fires per alert. A null fire means nothing is due after
                // the cursor, so the loop ends early.
                for (var i = 0; i < FiresPerAlert; i++)
                {
                    var fire = AlertSchedule.NextFire(definition, start, cursor);
                    if (fire is null)
                    {
                        break;
                    }

                    var content = NotificationTexts.Create(options, response.Id, response.Name, alert.Id, definition, fire.Kind, fire.Target, start);
                    planned.Add(new PlannedNotification(IdOf(content, fire.Kind), fire.At, content));
                    // Without moving the cursor, every pass would search from now and could return
                    // the same fire again.
                    cursor = fire.At;
                }
            }
        }

        // Every alert is planned before sorting and cutting, so the earliest fires across all
        // events are kept, not the first events' ones. A negative max yields an empty list. The
        // ordinal id tie-break gives equal times the same order on every run.
        return planned
            .OrderBy(p => p.At)
            .ThenBy(p => p.Id, StringComparer.Ordinal)
            .Take(Math.Max(0, max))
            .ToList();
    }

    // The content tag (alert + target) plus the kind keeps the pair distinct, since a same-day
    // alert's eve reminder and ontime notification share a target.
    private static string IdOf(NotificationContent content, FireKind kind) => $"{content.Tag}-{(kind == FireKind.DayBefore ? "d" : "r")}";
}
