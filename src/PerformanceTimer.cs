/*
 * Computes the elapsed time from a stored start and stop tick count and a tick frequency, scaled
 * to the requested unit. The overload without an argument defaults to milliseconds.
 */
using System;

internal class PerformanceTimer : IDisposable
{
    private long m_iStart;

    private long m_iStop;

    private long m_iFrequency;

    private void ReleaseResources()
    {
    }

    public double Duration(TimeFormat a_TimeFormat)
    {
        double multiplier;
        switch (a_TimeFormat)
        {
            case TimeFormat.ms:
                multiplier = 1000.0;
                break;
            case TimeFormat.ns:
                multiplier = 1000000000.0;
                break;
            case TimeFormat.s:
                multiplier = 1.0;
                break;
            default:
                // Unknown values scale by 1,000,000.
                multiplier = 1000000.0;
                break;
        }

        // Ticks divided by the frequency give seconds, which are then scaled. For example, start
        // 1,000, stop 4,000 and frequency 1,000,000 give 3,000 / 1,000,000 = 0.003 s, and times
        // 1,000 that is 3 ms.
        return (m_iStop - m_iStart) / (double)m_iFrequency * multiplier;
    }

    /// <summary>
    /// Equivalent to Duration(TimeFormat.ms).
    /// </summary>
    public double Duration() =>
        Duration(TimeFormat.ms);

    protected virtual void Dispose(bool a_Disposing)
    {
        if (a_Disposing)
        {
            ReleaseResources();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
