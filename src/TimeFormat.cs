/// <summary>
/// The units PerformanceTimer.Duration accepts: milliseconds, nanoseconds and seconds.
/// </summary>
public enum TimeFormat
{
    ms,
    ns,
    s
}
