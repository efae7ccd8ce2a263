using NodaTime;

namespace Evtatec.Core.Contracts;

/// <summary>
/// Create/replace request for an event. <see cref="PreferredOffset"/> picks one of the two instants of an
/// ambiguous local time; <see cref="Version"/> is the version an update was made from, null on create.
/// </summary>
public sealed record EventRequest(
    string Name,
    string? Description,
    string IconKey,
    LocalDateTime LocalDateTime,
    string TimeZoneId,
    Offset? PreferredOffset,
    ulong? Version);
