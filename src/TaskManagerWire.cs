using System.Buffers.Binary;

namespace RemoteLaptop.Core;

/// <summary>The process list as it goes to the phone (message 85).</summary>
public static class TaskManagerWire
{
    public const int MaxName = 64;

    /// <summary>[85][count u16], then per process [pid i32][flags u8: bit0 protected][cpu u16: tenths of a percent]
    /// [memory i64][name length u8][name UTF-8], all big-endian.</summary>
    public static byte[] Encode(ProcSnapshot snapshot)
    {
        var items = snapshot.Items.Take(ushort.MaxValue).ToList();
        var names = items.Select(p => Messages.Utf8Max(p.Name ?? "", MaxName)).ToList();
        var b = new byte[3 + items.Count * 16 + names.Sum(n => n.Length)];
        b[0] = Protocol.TProcessList;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(1), (ushort)items.Count);
        var o = 3;
        for (var i = 0; i < items.Count; i++)
        {
            var p = items[i];
            BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(o), p.Pid);
            b[o + 4] = (byte)(p.Protected ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(o + 5), (ushort)Math.Clamp(Math.Round(p.Cpu * 10), 0, ushort.MaxValue));
            BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(o + 7), p.Memory);
            b[o + 15] = (byte)names[i].Length;
            names[i].CopyTo(b, o + 16);
            o += 16 + names[i].Length;
        }
        return b;
    }
}
