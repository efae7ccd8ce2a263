using Evtatec.Core.Time;
namespace Evtatec.Core.Events;

/// <summary>
/// A desired alert on an event.
/// </summary>
public sealed record AlertDefinition(
    AlertKind Kind,
    long? Value,
    TimeUnit? Unit,
    bool RemindDayBefore);
