/*
 * Builds the Run-key command that starts the given executable with the minimized flag, and reads,
 * writes or deletes that one value through the injected store. The value counts as enabled only
 * when it matches that command exactly apart from letter case. StartupPlan turns launch arguments
 * and vault state into how the window opens.
 */
namespace RemoteLaptop.Core;

/// <summary>Decides what goes into the Windows Run key and how a launch from it starts up.</summary>
public static class AutoStartLogic
{
    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "FoldToolboxRemoteLaptop";
    public const string MinimizedFlag = "--minimized";

    /// <summary>
    /// The path is quoted so a path with spaces stays one argument.
    /// </summary>
    public static string Command(string exePath) => $"\"{exePath}\" {MinimizedFlag}";

    public static bool IsEnabled(IRunKeyStore store, string exePath)
        => string.Equals(store.Get(ValueName), Command(exePath), StringComparison.OrdinalIgnoreCase);

    public static void SetEnabled(IRunKeyStore store, string exePath, bool on)
    {
        // Writes only when the stored value differs and deletes only when one exists, so repeated
        // calls leave the store unchanged.
        if (on) { if (!IsEnabled(store, exePath)) store.Set(ValueName, Command(exePath)); return; }
        if (store.Get(ValueName) != null) store.Delete(ValueName);
    }

    /// <returns>(minimized, connectNow)</returns>
    public static (bool minimized, bool connectNow) StartupPlan(IReadOnlyList<string> args, bool vaultUnlocked)
    {
        var quiet = args.Any(a => string.Equals(a, MinimizedFlag, StringComparison.OrdinalIgnoreCase));
        return (quiet, vaultUnlocked);
    }
}
