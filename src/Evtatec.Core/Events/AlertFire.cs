using NodaTime;

namespace Evtatec.Core.Events;

/// <summary>The next thing an alert should do and the instant it should do it.</summary>
public sealed record AlertFire(Instant At, FireKind Kind, Instant Target);

/// <summary>
/// <see cref="DayBefore"/> is the early reminder a day ahead of the target; <see cref="Reached"/> fires at the target.
/// </summary>
public enum FireKind
{
    DayBefore,
    /// <summary>
    /// For this kind, At and Target are the same instant.
    /// </summary>
    Reached,
}
