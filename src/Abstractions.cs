namespace RemoteLaptop.Core;

/// <summary>Protects and unprotects secret bytes at rest.</summary>
public interface IDataProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] protectedData);
}

/// <summary>Source of H.264 access units.</summary>
public interface IH264Source : IDisposable
{
    void Start(int width, int height, int fps);
    Task<AccessUnit?> NextAsync(CancellationToken ct);
    void RequestKeyframe();
}

/// <summary>System audio source producing PCM S16 frames.</summary>
public interface IAudioSource
{
    int SampleRate { get; }
    int Channels { get; }
    void Start(Action<short[], long> pcm);
    void Stop();
}

public interface IClipboard
{
    string? GetText();
    void SetText(string text);
    event Action<string>? Changed;
}
