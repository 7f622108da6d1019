// Stand-in for the Windows clipboard: clipboard.txt in the data folder. A change to the file made
// by anyone but this class raises Changed, as a copy in another program would.
using RemoteLaptop.Core;

public sealed class FileClipboard : IClipboard
{
    private readonly string _path;
    private string? _known;
    private readonly Timer _watch;

    public event Action<string>? Changed;

    public FileClipboard(string path)
    {
        _path = path;
        _known = GetText();
        _watch = new Timer(_ => Poll(), null, 500, 500);
    }

    public string? GetText() => File.Exists(_path) ? File.ReadAllText(_path) : null;

    public void SetText(string text)
    {
        lock (_watch) { _known = text; File.WriteAllText(_path, text); }
    }

    private void Poll()
    {
        string? now;
        lock (_watch)
        {
            try { now = GetText(); } catch (IOException) { return; }
            if (now == null || now == _known) return;
            _known = now;
        }
        Changed?.Invoke(now);
    }
}
