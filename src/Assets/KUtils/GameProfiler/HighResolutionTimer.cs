/*
 * Reports the seconds since construction, as a double or a float, from a Stopwatch started along
 * with the object.
 */
using System.Diagnostics;

/// Timer measuring time since its creation.
public class HighResolutionTimer
{
    private Stopwatch m_Stopwatch = Stopwatch.StartNew();

    public float GetTimeSeconds()
    {
        return (float)GetTimeSecondsDouble();
    }

    public double GetTimeSecondsDouble()
    {
        return m_Stopwatch.Elapsed.TotalSeconds;
    }
}
