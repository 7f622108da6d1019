namespace RemoteLaptop.Core;

public interface IProcessTree {
    /// The process's parent PID, or null.
    int? ParentOf(int pid);
    /// The process's full image path, or null.
    string? ExePath(int pid);
}
