namespace RemoteLaptop.Core;

/// <summary>
/// The "unlock by default" decision, as pure functions so it is unit-tested without UI or the
/// registry. Callers read one of these branches instead of re-deriving the rules.
/// </summary>
public static class UnlockPolicy
{
    /// <summary>A missing or invalid stored lock setting is the installer's fresh-PC default.</summary>
    public const bool DefaultLockWithHelloOrPin = false;

    /// <summary>
    /// Any missing stored value becomes the fresh-PC default.
    /// </summary>
    public static bool MissingSettingMeansLocked(bool? stored) =>
        stored ?? DefaultLockWithHelloOrPin;

    /// <summary>Show the first-run screen? Only when not yet set up and locking is on.</summary>
    public static bool ShowFirstRun(bool isSetUp, bool lockWithHelloOrPin)
        => !isSetUp && lockWithHelloOrPin;

    /// <summary>Setup without Hello or a PIN: generate the internal secret and never show PIN UI.</summary>
    public static bool AutoSetUpWithoutSecret(bool isSetUp, bool lockWithHelloOrPin)
        => !isSetUp && !lockWithHelloOrPin;

    /// <summary>Already set up, every lock is off: skip the locked wall.</summary>
    public static bool AutoOpenWithoutSecret(bool isSetUp, bool isUnlocked, bool lockWithHelloOrPin, bool hasDeviceSlot)
        => isSetUp && !isUnlocked && !lockWithHelloOrPin && hasDeviceSlot;

    public static bool ShowLockedPage(bool isSetUp, bool isUnlocked, bool lockWithHelloOrPin)
        => isSetUp && !isUnlocked && lockWithHelloOrPin;

    public static bool AllowLockNow(bool lockWithHelloOrPin) => lockWithHelloOrPin;

    /// <summary>Turning locking ON needs somewhere to send the code: Windows Hello or a local password.</summary>
    public static bool CanTurnLockOn(bool hasSecretMethod) => hasSecretMethod;
}
