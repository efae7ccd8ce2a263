namespace Evtatec.Core.Contracts;

/// <summary>
/// Profile read response.
/// </summary>
public sealed record ProfileResponse(
    string TimeZoneId,
    string Language,
    string Theme,
    bool ShowEventNameInPush);
