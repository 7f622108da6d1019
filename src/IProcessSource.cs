/*
 * Takes a process snapshot, and ends a task by process id and name, returning a string.
 */
namespace RemoteLaptop.Core;

public interface IProcessSource {
    ProcSnapshot Snapshot();
    string EndTask(int pid, string name);
}
