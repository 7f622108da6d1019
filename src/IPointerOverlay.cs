/*
 * Exposes one read-write flag for whether the pointer is drawn.
 */
namespace RemoteLaptop.Core;

public interface IPointerOverlay {
    bool DrawPointer { get; set; }
}
