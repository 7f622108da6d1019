using Concentus;
using Concentus.Enums;

namespace RemoteLaptop.Core;

/// <summary>Downmixes and resamples interleaved signed-16 source audio to <see cref="AudioFormat"/> and
/// produces one encoded frame per <see cref="FrameMs"/>.</summary>
public sealed class AudioEncoder
{
    public const int FrameMs = 20;

    public AudioFormat Format { get; }

    public AudioEncoder(AudioFormat format, int sourceRate, int sourceChannels, int kbps)
    {
        Format = format;
        _srcRate = sourceRate;
        _srcChannels = sourceChannels;

        if (format.Codec == Protocol.CodecOpus)
        {
            _opus = OpusCodecFactory.CreateEncoder(format.SampleRate, format.Channels,
                OpusApplication.OPUS_APPLICATION_AUDIO);
            _opus.Complexity = 5;
            _opus.UseVBR = true;
            SetBitrate(kbps);
        }
    }

    /// <summary>Picks the wire format from what the peer supports and the requested bitrate:
    /// Opus at 48 kHz when offered (mono up to 32 kbit/s, stereo above); otherwise raw PCM16,
    /// 48 kHz stereo above 32 kbit/s and 24 kHz mono below.</summary>
    public static AudioFormat Choose(int phoneCodecs, int kbps)
    {
        if ((phoneCodecs & Protocol.CodecsOpus) != 0)
            return new AudioFormat(Protocol.CodecOpus, 48000, kbps <= 32 ? 1 : 2, 48000 / 1000 * FrameMs);
        if (kbps > 32) return new AudioFormat(Protocol.CodecPcm16, 48000, 2, 48000 / 1000 * FrameMs);
        return new AudioFormat(Protocol.CodecPcm16, 24000, 1, 24000 / 1000 * FrameMs);
    }

    public void SetBitrate(int kbps)
    {
        if (_opus != null) _opus.Bitrate = Math.Clamp(kbps, 6, 510) * 1000;
    }

    /// <param name="interleaved">Source samples, interleaved, signed 16-bit.</param>
    /// <param name="ptsMicros">Capture time of the first sample.</param>
    /// <returns>0..n fully-formed wire frames ready to send.</returns>
    public List<byte[]> Push(short[] interleaved, long ptsMicros)
    {
        var frames = new List<byte[]>();
        if (_ptsAtPendingStart < 0)
            _ptsAtPendingStart = ptsMicros - _pending.Count / Format.Channels * 1000000L / Format.SampleRate;

        Convert(interleaved);

        var need = Format.FrameSamples * Format.Channels;
        while (_pending.Count >= need)
        {
            var block = _pending.GetRange(0, need).ToArray();
            _pending.RemoveRange(0, need);
            byte[] payload;
            if (_opus != null)
            {
                var n = _opus.Encode(block, Format.FrameSamples, _out, _out.Length);
                payload = _out.AsSpan(0, n).ToArray();
            }
            else
            {
                payload = new byte[block.Length * 2];
                for (var i = 0; i < block.Length; i++)
                {
                    payload[2 * i] = (byte)block[i];
                    payload[2 * i + 1] = (byte)(block[i] >> 8);
                }
            }
            frames.Add(Messages.Audio(++_seq, _ptsAtPendingStart, payload));
            _ptsAtPendingStart += FrameMs * 1000;
        }
        if (_pending.Count == 0) _ptsAtPendingStart = -1;
        return frames;
    }

    private void Convert(short[] src)
    {
        var srcFrames = src.Length / _srcChannels;
        var step = (double)_srcRate / Format.SampleRate;
        // Linear interpolation between neighbouring source frames.
        while (_resamplePos < srcFrames - 1 || (_srcRate == Format.SampleRate && _resamplePos < srcFrames))
        {
            var i = (int)Math.Floor(_resamplePos);
            var frac = _resamplePos - i;
            var j = Math.Min(i + 1, srcFrames - 1);
            var l = Sample(src, i, 0) * (float)(1 - frac) + Sample(src, j, 0) * (float)frac;
            var r = _srcChannels > 1 ? Sample(src, i, 1) * (float)(1 - frac) + Sample(src, j, 1) * (float)frac : l;
            if (Format.Channels == 1)
                _pending.Add(Clip((l + r) / 2));
            else
            {
                _pending.Add(Clip(l));
                _pending.Add(Clip(r));
            }
            _resamplePos += step;
        }
        // The position carries over; one below zero lies between this buffer's last frame and the next one's first.
        _resamplePos -= srcFrames;
        for (var c = 0; c < 2; c++) _last[c] = Sample(src, srcFrames - 1, c);
    }

    private float Sample(short[] s, int frame, int ch) => frame < 0 ? _last[ch] : s[frame * _srcChannels + Math.Min(ch, _srcChannels - 1)];

    private static short Clip(float v) => (short)Math.Clamp(MathF.Round(v), short.MinValue, short.MaxValue);

    private readonly IOpusEncoder? _opus;
    private readonly int _srcRate, _srcChannels;
    private readonly List<short> _pending = new();
    private readonly byte[] _out = new byte[4000];
    private readonly float[] _last = new float[2];
    private double _resamplePos;
    private long _ptsAtPendingStart = -1;
    private int _seq;
}
