/*
 * Checks an alert against its event's start and the current instant, collecting every problem
 * rather than stopping at the first, and returns an empty list when it is valid. The alert's kind
 * decides which checks run. Milestone and countdown alerts need a defined unit and a value within
 * the per-unit ceiling; only then is their target instant computed and checked against the maximum
 * year and against now. An event-start alert needs the event to be in the future, an anniversary
 * alert must carry no value or unit, and any other kind is rejected.
 */
using Evtatec.Core.Events;
using Evtatec.Core.Time;
using NodaTime;

namespace Evtatec.Core.Validation;

/// <summary>Validates an alert definition against the event it belongs to. Pure; no database access.</summary>
public static class AlertValidator
{
    /// <summary>
    /// A generous ceiling on how far ahead a milestone can be set, expressed per unit. Stops a user entering an
    /// astronomically large number while staying above "a few years" for every realistic case.
    /// </summary>
    public static long MaxMilestoneValue(TimeUnit unit) => unit switch
    {
        TimeUnit.Years => 300,
        TimeUnit.Months => 3_600,
        TimeUnit.Weeks => 15_700,
        TimeUnit.Days => 110_000,
        TimeUnit.Hours => 2_630_000,
        TimeUnit.Minutes => 157_800_000,
        TimeUnit.Seconds => 9_467_000_000,
        _ => 0,
    };

    public static IReadOnlyList<ValidationError> Validate(AlertDefinition alert, ZonedDateTime eventStart, Instant now)
    {
        var errors = new List<ValidationError>();

        switch (alert.Kind)
        {
            case AlertKind.Milestone:
            case AlertKind.Countdown:
                // An undefined unit also makes the ceiling 0, so a value of 5 with that unit gets
                // OutOfRange as well as the Required error.
                if (alert.Unit is null || !Enum.IsDefined(alert.Unit.Value))
                    errors.Add(new ValidationError(nameof(AlertDefinition.Unit), ValidationCodes.Required));

                if (alert.Value is null)
                    errors.Add(new ValidationError(nameof(AlertDefinition.Value), ValidationCodes.Required));
                else if (alert.Value < 1 || (alert.Unit is not null && alert.Value > MaxMilestoneValue(alert.Unit.Value)))
                    errors.Add(new ValidationError(nameof(AlertDefinition.Value), ValidationCodes.OutOfRange));

                // Errors here come only from this case, so the target is computed only once the
                // unit and value have passed.
                if (errors.Count == 0)
                    ValidateTarget(alert, eventStart, now, errors);
                break;

            case AlertKind.EventStart:
                // An event starting exactly at now already counts as past.
                if (eventStart.ToInstant() <= now)
                    errors.Add(new ValidationError(nameof(AlertDefinition.Kind), ValidationCodes.InPast));
                break;

            case AlertKind.Anniversary:
                if (alert.Value is not null || alert.Unit is not null)
                    errors.Add(new ValidationError(nameof(AlertDefinition.Value), ValidationCodes.NotApplicable));
                break;

            default:
                errors.Add(new ValidationError(nameof(AlertDefinition.Kind), ValidationCodes.OutOfRange));
                break;
        }

        return errors;
    }

    private static void ValidateTarget(AlertDefinition alert, ZonedDateTime eventStart, Instant now, List<ValidationError> errors)
    {
        var target = AlertSchedule.TargetOf(alert, eventStart)!.Value;
        if (target.InUtc().Year > EventRules.MaxYear)
        {
            errors.Add(new ValidationError(nameof(AlertDefinition.Value), ValidationCodes.OutOfRange));
            // Returning here keeps an out-of-range target from also being reported as in the past.
            return;
        }

        if (target <= now)
            errors.Add(new ValidationError(nameof(AlertDefinition.Value), ValidationCodes.InPast));
    }
}
