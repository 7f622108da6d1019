/*
 * Runs a power action chosen by integer code and returns a string result.
 */
namespace RemoteLaptop.Core;

public interface IPowerControl {
    string Do(int action);
}
