/*
 * Lists seven time units, from the largest, years, to the smallest, seconds.
 */
namespace Evtatec.Core.Time;

public enum TimeUnit
{
    Years,
    Months,
    Weeks,
    Days,
    Hours,
    Minutes,
    Seconds,
}
