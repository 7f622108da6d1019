// Stand-in for the registry's Run key (HKCU\Software\Microsoft\Windows\CurrentVersion\Run):
// its values as a small JSON file.
using System.Text.Json;
using RemoteLaptop.Core;

public sealed class RunKeyFile(string path) : IRunKeyStore
{
    /// <summary>
    /// Names match case-sensitively here, while Windows registry value names ignore case.
    /// </summary>
    public string? Get(string name) => Read().GetValueOrDefault(name);

    public void Set(string name, string value) => Write(name, value);

    public void Delete(string name) => Write(name, null);

    private Dictionary<string, string> Read() => File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
        : new();

    private void Write(string name, string? value)
    {
        var values = Read();
        if (value == null) values.Remove(name); else values[name] = value;
        File.WriteAllText(path, JsonSerializer.Serialize(values));
    }
}
