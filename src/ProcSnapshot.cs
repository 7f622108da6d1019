namespace RemoteLaptop.Core;

/// <summary>This PC's processes at one moment; <c>new ProcSnapshot()</c> is the empty list.</summary>
public sealed record ProcSnapshot(IReadOnlyList<ProcSnapshot.Proc> Items)
{
    public ProcSnapshot() : this(Array.Empty<Proc>()) { }

    /// <summary>One process: CPU in percent of the whole machine, memory in bytes, and whether End Task is refused for it.</summary>
    public sealed record Proc(int Pid, string Name, double Cpu, long Memory, bool Protected = false);
}
