using NodaTime;

namespace Evtatec.Core.Contracts;

/// <summary>
/// Single-event read response. <see cref="LocalDateTime"/>, <see cref="TimeZoneId"/> and <see cref="Offset"/> are
/// what was entered and resolved; <see cref="Instant"/> is the moment they stand for.
/// <see cref="NeedsReview"/> is set when a time-zone update moved the stored offset.
/// </summary>
public sealed record EventResponse(
    Guid Id,
    string Name,
    string? Description,
    string IconKey,
    LocalDateTime LocalDateTime,
    string TimeZoneId,
    Offset Offset,
    Instant Instant,
    bool NeedsReview,
    ulong Version,
    IReadOnlyList<AlertResponse> Alerts);
