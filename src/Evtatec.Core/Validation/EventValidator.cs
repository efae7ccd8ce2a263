using Evtatec.Core.Events;
using Evtatec.Core.Time;
using NodaTime;

namespace Evtatec.Core.Validation;

/// <summary>Validates an event before it is stored. Pure; no database access.</summary>
public static class EventValidator
{
    /// <summary>
    /// Collects every problem with <paramref name="input"/>. When the input is otherwise valid and its date-time
    /// exists on its zone, returns it through <paramref name="resolved"/>.
    /// </summary>
    public static IReadOnlyList<ValidationError> Validate(EventInput input, IDateTimeZoneProvider zones, out ZonedDateTime? resolved)
    {
        // resolved stays null whenever any error is returned.
        resolved = null;
        var errors = new List<ValidationError>();

        // A whitespace-only name trims to empty and counts as missing, not too long.
        var name = input.Name?.Trim();
        if (string.IsNullOrEmpty(name))
            errors.Add(new ValidationError("Name", ValidationCodes.Required));
        else if (name.Length > EventRules.NameMaxLength)
            errors.Add(new ValidationError("Name", ValidationCodes.TooLong));

        // A null description passes.
        if (input.Description?.Trim().Length > EventRules.DescriptionMaxLength)
            errors.Add(new ValidationError("Description", ValidationCodes.TooLong));

        if (!IconCatalog.IsValid(input.IconKey))
            errors.Add(new ValidationError("IconKey", ValidationCodes.InvalidIcon));

        if (input.LocalDateTime.Year is < EventRules.MinYear or > EventRules.MaxYear)
            errors.Add(new ValidationError("LocalDateTime", ValidationCodes.OutOfRange));

        // A blank id is never looked up. An unknown zone is reported even alongside other errors.
        var zone = string.IsNullOrWhiteSpace(input.TimeZoneId) ? null : zones.GetZoneOrNull(input.TimeZoneId!);
        if (zone is null)
        {
            errors.Add(new ValidationError("TimeZoneId", ValidationCodes.UnknownTimeZone));
        }
        else if (errors.Count == 0)
        {
            // Resolution runs only when everything else passed, so a skipped local time is only
            // ever reported alone.
            if (EventTime.TryResolve(input.LocalDateTime, zone, input.PreferredOffset, out var moment))
                resolved = moment;
            else
                errors.Add(new ValidationError("LocalDateTime", ValidationCodes.SkippedLocalTime)); // doesn't exist in that zone
        }

        return errors;
    }
}
