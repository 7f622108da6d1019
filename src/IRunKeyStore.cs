namespace RemoteLaptop.Core;

public interface IRunKeyStore
{
    /// The value (null if absent).
    string? Get(string name);
    void Set(string name, string value);
    void Delete(string name);
}
