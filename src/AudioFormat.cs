namespace RemoteLaptop.Core;

/// <summary>Audio stream parameters: codec, sample rate, channel count and samples per frame.</summary>
public sealed record AudioFormat(int Codec, int SampleRate, int Channels, int FrameSamples);
