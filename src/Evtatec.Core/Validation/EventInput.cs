using NodaTime;

namespace Evtatec.Core.Validation;

/// <summary>What the user entered for an event, before it is validated.</summary>
public sealed record EventInput(
    string? Name,
    string? Description,
    string? IconKey,
    LocalDateTime LocalDateTime,
    string? TimeZoneId,
    Offset? PreferredOffset);
