/*
 * Holds the string reason codes and numeric limits that the validation code shares: name and
 * description lengths, a year range, and caps on events, alerts and devices.
 */
using Evtatec.Core.Events;
using NodaTime;

namespace Evtatec.Core.Validation;

/// <summary>
/// Machine-readable reason codes that accompany a <see cref="ValidationError"/>.
/// </summary>
public static class ValidationCodes
{
    /// <summary>
    /// These codes are lowercase snake_case strings. Because they are const, their values are
    /// copied into the assemblies that use them, so a changed value needs those assemblies rebuilt.
    /// </summary>
    public const string Required = "required";
    public const string TooLong = "too_long";
    public const string InvalidIcon = "invalid_icon";
    public const string UnknownTimeZone = "unknown_time_zone";
    public const string OutOfRange = "out_of_range";
    public const string SkippedLocalTime = "skipped_local_time";
    public const string InPast = "in_past";
    public const string NotApplicable = "not_applicable";
    public const string Invalid = "invalid";
    public const string InvalidEndpoint = "invalid_endpoint";
}

public static class EventRules
{
    public const int NameMaxLength = 100;
    public const int DescriptionMaxLength = 500;

    public const int MinYear = 1900;
    public const int MaxYear = 2200;

    /// <summary>
    /// These cap counts per owner, unlike the length and year limits above.
    /// </summary>
    public const int MaxEventsPerUser = 500;
    public const int MaxAlertsPerEvent = 20;
    public const int MaxDevicesPerUser = 10;
}
