namespace RemoteLaptop.Core;

/// <summary>
/// When was the last check, and is another one owed? Decided off the caller's own clock.
///
/// It is two timestamps and nothing else: when a check last SUCCEEDED and when one was last
/// ATTEMPTED. The attempt time is what keeps a box that cannot reach the update server from
/// retrying on every single launch; the success time is what keeps it from retrying within a
/// day once the server has been reached.
///
/// No timer, no registry and no clock read in here, so the whole decision is testable with put-in
/// times.
/// </summary>
public static class UpdateSchedule
{
    /// <summary>Healthy cadence: at most one check per day.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <summary>Wait after a recorded attempt had failed before trying again.</summary>
    public static readonly TimeSpan Retry = TimeSpan.FromHours(1);

    /// <summary>
    /// The on-launch check waits out at least this much since the previous attempt, so repeated
    /// launches do not each start a check.
    /// </summary>
    public static readonly TimeSpan StartMinGap = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Is the next check due? <paramref name="lastAttemptMs"/> 0 means it has never been tried
    /// (first run, or a removed setting) and is always due. An attempt newer than the last success
    /// counts as a failure and waits <see cref="Retry"/>; otherwise <see cref="Interval"/> applies.
    /// </summary>
    public static bool IsDue(long nowMs, long lastAttemptMs, long lastOkMs)
    {
        if (lastAttemptMs <= 0) return true;
        var gap = (long)(lastAttemptMs > lastOkMs ? Retry : Interval).TotalMilliseconds;
        var elapsed = nowMs - (lastAttemptMs > lastOkMs ? lastAttemptMs : lastOkMs);
        return elapsed >= gap || elapsed < 0; // clock moved back: retrying is the safe side
    }

    /// <summary>Is the extra check on launch due? Only when the last attempt is at least <see cref="StartMinGap"/> old.</summary>
    public static bool IsDueAtStart(long nowMs, long lastAttemptMs)
        => lastAttemptMs <= 0 || nowMs - lastAttemptMs >= (long)StartMinGap.TotalMilliseconds
           || nowMs < lastAttemptMs; // clock moved back: checking is the safe side
}
