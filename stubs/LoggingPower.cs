// Stand-in for the Windows power calls: prints the action it was asked for and powers nothing off.
using RemoteLaptop.Core;

public sealed class LoggingPower : IPowerControl
{
    private static readonly string[] Names = { "", "lock", "sleep", "restart", "shut down", "sign out" };

    /// <summary>Null when done, else why not, as the server reports it.</summary>
    public string? Do(int action)
    {
        if (action < 1 || action >= Names.Length) return $"unknown power action {action}";
        Console.WriteLine($"power: {Names[action]}");
        return null;
    }
}
