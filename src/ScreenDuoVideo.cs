using System;
using System.Collections.Generic;
using System.Linq;

namespace RemoteLaptop.Core;

/// <summary>One complete H.264 access unit (a frame's NALs belong together)
/// with its key/config flags.</summary>
public sealed record AccessUnit(byte[] Data, bool Key, bool HasConfig);

/// <summary>Incremental Annex-B access-unit splitter: NALs grouped by first-slice
/// so a late SPS joins its own frame, SPS and IDR flagged.</summary>
public sealed class AnnexBSplitter
{
    /// <summary>All NAL units behind 0x000001 start codes (a leading zero of a
    /// 4-byte start code included) as start, length and NAL type.</summary>
    public static IEnumerable<(int Start, int Length, int Nal)> Nals(byte[] d)
    {
        var starts = new List<(int, int)>();
        for (int i = 0; i + 3 <= d.Length; i++)
        {
            if (d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 1)
            {
                int s = i > 0 && d[i - 1] == 0 ? i - 1 : i;
                starts.Add((s, i + 3));
                i += 2;
            }
        }
        for (int k = 0; k < starts.Count; k++)
        {
            int end = k + 1 < starts.Count ? starts[k + 1].Item1 : d.Length;
            int p = starts[k].Item2;
            if (p < end) yield return (starts[k].Item1, end - starts[k].Item1, d[p] & 0x1F);
        }
    }

    private readonly List<byte> _buf = new();
    private readonly List<(int Idx, int Nal)> _cur = new();
    private readonly List<byte> _au = new();
    private bool _auHasVcl;

    public List<AccessUnit> Push(ReadOnlySpan<byte> data, bool flush = false)
    {
        var aus = new List<AccessUnit>();
        _buf.AddRange(data.ToArray());
        var arr = _buf.ToArray();
        var nals = new List<(int Start, int Length, int Nal)>(Nals(arr));
        int keep = flush ? arr.Length : nals.Count == 0 ? 0 : nals[nals.Count - 1].Start;
        if (!flush && nals.Count > 0) nals.RemoveAt(nals.Count - 1);
        foreach (var (s, len, nal) in nals)
        {
            {
                bool vcl = nal == 1 || nal == 5;  // slice NALs only
                int after = arr[s + 2] == 1 ? 3 : 4;
                bool firstSlice = vcl && s + after + 1 < arr.Length
                    && (arr[s + after + 1] & 0x80) != 0;
                if (_auHasVcl && (nal == 9 || nal == 7 || nal == 8 || nal == 6
                                  || (vcl && firstSlice)))
                    aus.Add(Emit());
            }
            _cur.Add((_au.Count, nal));
            for (int i = 0; i < len; i++) _au.Add(arr[s + i]);
            if (nal == 1 || nal == 5) _auHasVcl = true;
        }
        _buf.Clear();
        for (int i = keep; i < arr.Length; i++) _buf.Add(arr[i]);
        if (flush && _auHasVcl) aus.Add(Emit());
        return aus;
    }

    private AccessUnit Emit()
    {
        bool key = _cur.Any(n => n.Nal == 5);
        bool cfg = _cur.Any(n => n.Nal == 7);
        var au = new AccessUnit(_au.ToArray(), key, cfg);
        _au.Clear(); _cur.Clear(); _auHasVcl = false;
        return au;
    }
}
