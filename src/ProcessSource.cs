using System.Diagnostics;

namespace RemoteLaptop.Core;

/// <summary>This PC's processes. CPU is the processor time each one used since the previous
/// snapshot, as a share of all cores over that time.</summary>
public sealed class ProcessSource : IProcessSource
{
    private Dictionary<int, TimeSpan> _cpu = new();
    private long _at;

    public ProcSnapshot Snapshot()
    {
        var now = Stopwatch.GetTimestamp();
        var wallMs = _at == 0 ? 0 : Stopwatch.GetElapsedTime(_at, now).TotalMilliseconds * Environment.ProcessorCount;
        var cpu = new Dictionary<int, TimeSpan>();
        var list = new List<ProcSnapshot.Proc>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    var used = p.TotalProcessorTime;
                    cpu[p.Id] = used;
                    var share = wallMs > 0 && _cpu.TryGetValue(p.Id, out var before) ? (used - before).TotalMilliseconds / wallMs * 100 : 0;
                    list.Add(new ProcSnapshot.Proc(p.Id, p.ProcessName, Math.Max(0, share), p.WorkingSet64));
                }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            }
        }
        _cpu = cpu;
        _at = now;
        return new ProcSnapshot(list);
    }

    /// <summary>Ends the process only while it still has the name the phone saw. Null on success, else why not.</summary>
    public string? EndTask(int pid, string name)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            if (!string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)) return "that process has ended";
            p.Kill();
            return null;
        }
        catch (ArgumentException) { return "that process has ended"; }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return e.Message;
        }
    }
}
