namespace Evtatec.Core.Time;

public enum LocalTimeStatus
{
    Unique,
    Ambiguous,
    Skipped,
}
