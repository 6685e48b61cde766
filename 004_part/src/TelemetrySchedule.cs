/// <summary>
/// Generates transmission times in UTC.
/// </summary>
public static class TelemetrySchedule
{
    /// <summary>
    /// Daily periods start at 10:00 UTC. Transmissions fall between 10:07 inclusive and 13:00
    /// exclusive.
    /// </summary>
    private static readonly TimeSpan PeriodBoundaryUtc = TimeSpan.FromHours(10);
    private static readonly TimeSpan TransmissionWindowStartUtc = PeriodBoundaryUtc.Add(TimeSpan.FromMinutes(7));
    private static readonly TimeSpan TransmissionWindowEndUtc = TimeSpan.FromHours(13);

    /// <summary>
    /// Computes one installation-specific UTC transmission time.
    /// Precondition: installedUtc uses the installation computer UTC clock.
    /// </summary>
    public static TimeSpan CalculateTransmissionTimeUtc(DateTimeOffset installedUtc)
    {
        // Three offsets are taken from the UTC install time. The hour gives (hour+1)*7 minutes,
        // from 7 to 168. The seconds, rounded to tens, add 0 to 6 more minutes. The day adds
        // day*2-1 seconds for days 1 to 30, and zero on day 31. For example, 14:23:45 on day 12
        // gives 105 plus 5 minutes and 23 seconds, which is 11:50:23. The results span 10:07:00 to
        // 12:54:59.
        DateTimeOffset installation = installedUtc.ToUniversalTime();
        int hourOffsetMinutes = (installation.Hour + 1) * 7;
        // 45 / 10 = 4.5 rounds away from zero to 5; 55 seconds gives 6.
        int tenSecondBucket = (int)Math.Round(installation.Second / 10.0, MidpointRounding.AwayFromZero);
        int secondOffset = installation.Day == 31 ? 0 : (installation.Day * 2) - 1;
        TimeSpan transmissionTime = PeriodBoundaryUtc
            .Add(TimeSpan.FromMinutes(hourOffsetMinutes + tenSecondBucket))
            .Add(TimeSpan.FromSeconds(secondOffset));
        if (!IsTransmissionTimeValid(transmissionTime))
        {
            throw new InvalidOperationException($"Calculated transmission time {transmissionTime} is outside the permitted UTC window.");
        }
        return transmissionTime;
    }

    public static bool IsTransmissionTimeValid(TimeSpan transmissionTimeUtc)
    {
        return transmissionTimeUtc >= TransmissionWindowStartUtc &&
               transmissionTimeUtc < TransmissionWindowEndUtc;
    }

    public static DateTimeOffset GetNextTransmissionUtc(DateTimeOffset nowUtc, TimeSpan transmissionTimeUtc)
    {
        DateTimeOffset now = nowUtc.ToUniversalTime();
        // Builds today's slot in UTC from whole hours, minutes and seconds. A slot at or before
        // now moves to tomorrow, so the result is always later than now.
        DateTimeOffset candidate = new(now.Year, now.Month, now.Day, transmissionTimeUtc.Hours, transmissionTimeUtc.Minutes, transmissionTimeUtc.Seconds, TimeSpan.Zero);
        return candidate <= now ? candidate.AddDays(1) : candidate;
    }

    /// <summary>
    /// Returns the current 10:00-10:00 UTC period that contains nowUtc.
    /// </summary>
    public static DateTimeOffset GetCurrentPeriodStartUtc(DateTimeOffset nowUtc)
    {
        DateTimeOffset now = nowUtc.ToUniversalTime();
        DateTimeOffset candidate = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, TimeSpan.Zero).Add(PeriodBoundaryUtc);
        // For example, at 08:00 UTC today's 10:00 boundary is still ahead, so the current period
        // began at 10:00 the day before.
        return now >= candidate ? candidate : candidate.AddDays(-1);
    }

    /// <summary>
    /// Returns the latest due transmission time when it has not been completed yet, otherwise the next
    /// transmission time.
    /// </summary>
    public static DateTimeOffset GetRequiredTransmissionUtc(
        DateTimeOffset nowUtc,
        DateTimeOffset installedUtc,
        TimeSpan transmissionTimeUtc,
        DateTimeOffset? lastCompletedTransmissionUtc)
    {
        DateTimeOffset now = nowUtc.ToUniversalTime();
        DateTimeOffset todayTransmission = new(
            now.Year,
            now.Month,
            now.Day,
            transmissionTimeUtc.Hours,
            transmissionTimeUtc.Minutes,
            transmissionTimeUtc.Seconds,
            TimeSpan.Zero);
        DateTimeOffset latestDue = now >= todayTransmission
            ? todayTransmission
            : todayTransmission.AddDays(-1);

        // With no completed transmission, nothing is owed before the first slot after
        // installation. For example, a device installed at 11:00 with an 11:50:23 slot and checked
        // at 11:30 the same day gets today's 11:50:23, because yesterday's latestDue comes
        // earlier.
        if (!lastCompletedTransmissionUtc.HasValue)
        {
            DateTimeOffset firstTransmission = GetNextTransmissionUtc(installedUtc, transmissionTimeUtc);
            return latestDue >= firstTransmission ? latestDue : firstTransmission;
        }

        DateTimeOffset completed = lastCompletedTransmissionUtc.Value.ToUniversalTime();
        // A completion older than latestDue means that slot is still owed, and it is returned even
        // though it is in the past. Otherwise the next slot is returned: today's if it has not
        // arrived yet, else tomorrow's.
        return completed < latestDue
            ? latestDue
            : (now < todayTransmission ? todayTransmission : todayTransmission.AddDays(1));
    }
}
