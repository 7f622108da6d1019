namespace RemoteLaptop.Core;

/// <summary>
/// Keeps End Task away from RemoteLaptop itself: this process, the processes that started it,
/// and anything else running the same executable. Ending any of them ends the session that asked.
/// </summary>
public sealed class SelfGuard(int selfPid, IProcessTree tree)
{
    public static SelfGuard ForThisProcess() => new(Environment.ProcessId, new ProcessTree());

    /// <summary>Null when End Task may go ahead, else the reason it may not.</summary>
    public string? Why(int pid, string name) => Why(pid, name, Ancestors(), tree.ExePath(selfPid));

    /// <summary>The same snapshot with every process the guard protects flagged.</summary>
    public ProcSnapshot Mark(ProcSnapshot snapshot)
    {
        var ancestors = Ancestors();
        var exe = tree.ExePath(selfPid);
        return new ProcSnapshot(snapshot.Items
            .Select(p => p with { Protected = p.Protected || Why(p.Pid, p.Name, ancestors, exe) != null }).ToList());
    }

    private string? Why(int pid, string name, ICollection<int> ancestors, string? exe)
    {
        if (pid == selfPid) return $"{name} is RemoteLaptop itself";
        if (ancestors.Contains(pid)) return $"{name} started RemoteLaptop";
        if (exe != null && string.Equals(tree.ExePath(pid), exe, StringComparison.OrdinalIgnoreCase))
            return $"{name} runs RemoteLaptop";
        return null;
    }

    private HashSet<int> Ancestors()
    {
        var seen = new HashSet<int>();
        for (var p = tree.ParentOf(selfPid); p is > 0 && seen.Add(p.Value); p = tree.ParentOf(p.Value)) { }
        return seen;
    }
}
