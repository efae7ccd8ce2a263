using Evtatec.Core.Contracts;
using Evtatec.Core.Events;
using NodaTime;

namespace Evtatec.Core.Validation;

/// <summary>An imported event that can be taken: its id, the request it stands for, its moment and its alerts.</summary>
public sealed record ImportedEvent(Guid Id, EventRequest Request, ZonedDateTime Moment, IReadOnlyList<AlertDefinition> Alerts);

/// <summary>Checks an event from an export file with the rules that creating it by hand goes through.</summary>
public static class ImportValidator
{
    /// <summary>
    /// Null when the event cannot be taken. Alerts that would be refused (invalid, a duplicate, over
    /// <see cref="EventRules.MaxAlertsPerEvent"/>) are left out.
    /// </summary>
    public static ImportedEvent? Check(EventResponse incoming, IDateTimeZoneProvider zones, Instant createdAt)
    {
        // The stored offset becomes the preferred one, so an ambiguous time resolves to the
        // instant it was exported with. Version is null, as on a create.
        var request = new EventRequest(incoming.Name, incoming.Description, incoming.IconKey, incoming.LocalDateTime, incoming.TimeZoneId, incoming.Offset, null);
        var input = new EventInput(request.Name, request.Description, request.IconKey, request.LocalDateTime, request.TimeZoneId, request.PreferredOffset);
        if (EventValidator.Validate(input, zones, out var resolved).Count > 0 || resolved is not { } moment)
            return null;

        var alerts = new List<AlertDefinition>();
        // A missing alert list is treated as empty.
        foreach (var alert in incoming.Alerts ?? [])
        {
            var definition = new AlertDefinition(alert.Kind, alert.Value, alert.Unit, alert.RemindDayBefore);
            // The limit counts only alerts already kept. Validation against createdAt drops alerts
            // whose target has passed. A duplicate matches on kind, value and unit, ignoring
            // RemindDayBefore, and the first one wins.
            if (alerts.Count >= EventRules.MaxAlertsPerEvent
                || AlertValidator.Validate(definition, moment, createdAt).Count > 0
                || alerts.Any(a => a.Kind == definition.Kind && a.Value == definition.Value && a.Unit == definition.Unit))
                continue;

            alerts.Add(definition);
        }

        return new ImportedEvent(incoming.Id, request, moment, alerts);
    }
}
