/*
 * Asynchronously checks availability of a key, signs a challenge with a prompt, and deletes it.
 */
namespace RemoteLaptop.Core;

public interface IHelloKeySource {
    Task<bool> IsAvailableAsync();
    Task<byte[]> SignAsync(byte[] challenge, string prompt);
    Task DeleteAsync();
}
