using Evtatec.Core.Events;
using Evtatec.Core.Time;
using NodaTime;

namespace Evtatec.Core.Contracts;

/// <summary>
/// Single-alert read response. <see cref="NextFireAt"/> and <see cref="NextFireKind"/>
/// are nullable.
/// </summary>
public sealed record AlertResponse(
    Guid Id,
    AlertKind Kind,
    long? Value,
    TimeUnit? Unit,
    bool RemindDayBefore,
    Instant? NextFireAt,
    FireKind? NextFireKind);
