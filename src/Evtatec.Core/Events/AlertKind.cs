/*
 * Names the four kinds of alert an event can have.
 */
namespace Evtatec.Core.Events;

public enum AlertKind
{
    Milestone,
    Anniversary,
    EventStart,
    Countdown,
}
