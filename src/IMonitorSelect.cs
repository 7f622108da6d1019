/*
 * Reports how many monitors exist and which index is current, and selects one by index.
 */
namespace RemoteLaptop.Core;

public interface IMonitorSelect
{
    int MonitorCount { get; }

    int Current { get; }

    void Select(int index);
}
