namespace Tormetec.App.Services.Protection;

/// <summary>
/// Boot time is derived from wall clock minus uptime, so it shifts if the system clock is changed;
/// comparisons must use IsSameBoot rather than equality.
/// </summary>
internal static class BootTimeProvider
{
    /// <summary>
    /// Tolerance window for treating two boot timestamps as the same boot.
    /// The OS uptime computed from DateTime.UtcNow jitters by a few hundred
    /// milliseconds across processes, so we allow a coarse comparison.
    /// </summary>
    public static readonly TimeSpan SameBootTolerance = TimeSpan.FromSeconds(5);

    public static DateTime GetCurrentBootTimeUtc()
    {
        // TickCount64 is a 64-bit millisecond counter, so it does not roll over in practice.
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Example: UtcNow 12:00:00 with 3,600,000 ms uptime gives a boot time of 11:00:00.
        return DateTime.UtcNow - uptime;
    }

    public static TimeSpan GetUptime()
    {
        return TimeSpan.FromMilliseconds(Environment.TickCount64);
    }

    public static bool IsSameBoot(DateTime a, DateTime b)
    {
        var delta = (a - b).Duration();
        // Strict less-than: a delta of exactly 5 seconds counts as a different boot.
        return delta < SameBootTolerance;
    }
}
