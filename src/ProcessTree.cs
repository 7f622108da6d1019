using System.Diagnostics;

namespace RemoteLaptop.Core;

/// <summary>The real process tree: parents from /proc/PID/stat, executables from the process's main module.</summary>
public sealed class ProcessTree : IProcessTree
{
    public int? ParentOf(int pid)
    {
        try
        {
            // "pid (comm) state ppid ...": the name may hold spaces and brackets, so read after the last ')'.
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            return int.Parse(fields[1]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    public string? ExePath(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.MainModule?.FileName;
        }
        catch { return null; }
    }
}
