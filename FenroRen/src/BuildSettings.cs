/*
 * Holds compile-time timing constants for activation checks, clock watching and silent licence
 * refresh, and converts the configured check unit and count into milliseconds.
 */
namespace FenroRen;

internal static class BuildSettings
{
    internal enum ActivationCheckUnit
    {
        Minutes,
        Hours,
        Days,
        Months
    }

    /// <summary>
    /// With Days and 60 the interval is 60 × 86,400,000 = 5,184,000,000 ms. That exceeds the int
    /// range, which is why the arithmetic is done in long.
    /// </summary>
    public const ActivationCheckUnit CheckUnit = ActivationCheckUnit.Days;
    public const long CheckValue = 60;

    private const long MillisecondsPerMinute = 60L * 1000L;
    private const long MillisecondsPerHour = 60L * MillisecondsPerMinute;
    private const long MillisecondsPerDay = 24L * MillisecondsPerHour;
    /// <summary>
    /// A month is a fixed 30 days here, not a calendar month.
    /// </summary>
    private const long MillisecondsPerMonth = 30L * MillisecondsPerDay;

    /// <summary>
    /// Both grace parts are zero, so the maintenance grace works out to 0 ms; the retry below is 1
    /// × 60,000 = 60,000 ms.
    /// </summary>
    public const int ActivationServerMaintenanceGraceHours = 0;
    public const int ActivationServerMaintenanceGraceMinutes = 0;
    public const int ActivationServerMaintenanceRetryMinutes = 1;
    /// <summary>
    /// One hour is 3,600,000 ms, which fits in int, as do the 30,000 ms and 5,000 ms polls.
    /// </summary>
    public const int ActivationTimerPollMilliseconds = 60 * 60 * 1000;
    public const int ClockWatchPollMilliseconds = 30 * 1000;
    public const int SilentLicenceRefreshPollMilliseconds = 5 * 1000;

    public static long ActivationServerMaintenanceGraceMilliseconds => ((long)ActivationServerMaintenanceGraceHours * MillisecondsPerHour) + ((long)ActivationServerMaintenanceGraceMinutes * MillisecondsPerMinute);
    public static long ActivationServerMaintenanceRetryMilliseconds => (long)ActivationServerMaintenanceRetryMinutes * MillisecondsPerMinute;

    public static long ActivationCheckIntervalMilliseconds
    {
        get
        {
            // checked makes an oversized CheckValue throw OverflowException instead of wrapping to
            // a negative interval. The default arm treats any undefined enum value as Days.
            long interval = CheckUnit switch
            {
                ActivationCheckUnit.Minutes => checked(CheckValue * MillisecondsPerMinute),
                ActivationCheckUnit.Hours => checked(CheckValue * MillisecondsPerHour),
                ActivationCheckUnit.Days => checked(CheckValue * MillisecondsPerDay),
                ActivationCheckUnit.Months => checked(CheckValue * MillisecondsPerMonth),
                _ => checked(CheckValue * MillisecondsPerDay)
            };
            return interval;
        }
    }
}
