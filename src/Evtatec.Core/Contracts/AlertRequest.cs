using Evtatec.Core.Events;
using Evtatec.Core.Time;

namespace Evtatec.Core.Contracts;

/// <summary>
/// Single-alert input/replace request. The <see cref="Kind"/> discriminator is
/// authoritative; the modifier fields <see cref="Value"/> and <see cref="Unit"/>
/// are nullable.
/// </summary>
public sealed record AlertRequest(
    AlertKind Kind,
    long? Value,
    TimeUnit? Unit,
    bool RemindDayBefore);
