using Evtatec.Core.Contracts;
using NodaTime;

namespace Evtatec.Core.Validation;

/// <summary>The choices a profile offers. "system" follows the device and is the default of both.</summary>
public static class ProfileRules
{
    /// <summary>
    /// Contains compares exactly and case-sensitively, so "EN" or "Dark" is invalid.
    /// </summary>
    public static IReadOnlyList<string> Languages { get; } = ["system", "en", "de"];

    public static IReadOnlyList<string> Themes { get; } = ["system", "light", "dark"];
}

/// <summary>Validates a profile update. Pure; no database access.</summary>
public static class ProfileValidator
{
    public static IReadOnlyList<ValidationError> Validate(ProfileRequest request, IDateTimeZoneProvider zones)
    {
        var errors = new List<ValidationError>();

        // A blank id and an unknown id report the same code.
        if (string.IsNullOrWhiteSpace(request.TimeZoneId) || zones.GetZoneOrNull(request.TimeZoneId) is null)
            errors.Add(new ValidationError(nameof(ProfileRequest.TimeZoneId), ValidationCodes.UnknownTimeZone));

        if (!ProfileRules.Languages.Contains(request.Language))
            errors.Add(new ValidationError(nameof(ProfileRequest.Language), ValidationCodes.Invalid));

        if (!ProfileRules.Themes.Contains(request.Theme))
            errors.Add(new ValidationError(nameof(ProfileRequest.Theme), ValidationCodes.Invalid));

        return errors;
    }
}
