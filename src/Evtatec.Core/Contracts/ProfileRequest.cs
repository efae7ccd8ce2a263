namespace Evtatec.Core.Contracts;

/// <summary>
/// Profile update request body carrying every editable preference.
/// </summary>
public sealed record ProfileRequest(
    string TimeZoneId,
    string Language,
    string Theme,
    bool ShowEventNameInPush);
