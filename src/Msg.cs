/*
 * A message: a type byte, four ints, a long, optional text and bytes.
 */
namespace RemoteLaptop.Core;

public sealed class Msg
{
    public byte Type;
    public int A, B, C, D;
    public long T;
    public string? S;
    public byte[]? Data;

    /// <summary>
    /// Divides by 65535, so A=65535 gives 1.0 and A=0 gives 0.
    /// </summary>
    public float Fx => A / 65535f;
    public float Fy => B / 65535f;
}
