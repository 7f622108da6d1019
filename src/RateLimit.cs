namespace RemoteLaptop.Core;

/// <summary>
/// Decision math for wrong pairing codes. The 50-bit code is the whole secret, so the
/// computer refuses guesses itself rather than trusting the user to notice (PROTOCOL.md §4).
/// Persistence lives in the shell; this class stays testable without a disk.
/// </summary>
public static class RateLimit
{
    /// <summary>Wrong guesses allowed for free, so fat fingers never time anyone out.</summary>
    public const int FreeTries = 4;

    /// <summary>Locking stops here and asks the user to reopen pairing. 20, all dated.</summary>
    public const int WipeAfter = 20;

    public const long BaseMs = 30_000;
    public const long MaxMs = 3_600_000;

    /// <summary>How long pairing must stay shut after this many wrong guesses.</summary>
    public static long DelayMs(int failures) =>
        failures <= FreeTries
            ? 0
            : Math.Min(BaseMs << Math.Min(failures - FreeTries - 1, WipeAfter), MaxMs);

    /// <summary>What is left of the wait, or 0 when a guess may be checked now.</summary>
    public static long RemainingMs(int failures, long lastFailAt, long now)
    {
        var wait = DelayMs(failures);
        if (wait == 0 || lastFailAt <= 0)
            return 0;
        if (now < lastFailAt)
            return wait;
        return Math.Max(0, lastFailAt + wait - now);
    }

    /// <summary>True once the run of wrong guesses says the computer should forget.</summary>
    public static bool Wipe(int failures) => failures >= WipeAfter;
}
