/*
 * Receives input actions, applying each one through a single synchronous call.
 */
namespace RemoteLaptop.Core;

public interface IInputSink {
    void Apply(InputAction action);
}
