namespace RemoteLaptop.Core;

/// <summary>One thing to do to this PC's mouse or keyboard.</summary>
public abstract record InputAction
{
    /// <summary>Move the pointer by a number of pixels.</summary>
    public sealed record MoveBy(int Dx, int Dy) : InputAction;
    /// <summary>Move the pointer to a point normalized 0..1 over the screen.</summary>
    public sealed record MoveTo(float X, float Y) : InputAction;
    /// <summary>1 left, 2 right, 3 middle.</summary>
    public sealed record Button(int Which, bool Down) : InputAction;
    public sealed record Wheel(int Dx, int Dy) : InputAction;
    /// <summary>A virtual-key code going down or up.</summary>
    public sealed record Key(int Vk, bool Down) : InputAction;
    public sealed record Text(string Value) : InputAction;
}

/// <summary>
/// Turns the phone's input messages into actions and remembers which buttons and keys it holds
/// down, so that a session that ends mid-press can let go of all of them.
/// </summary>
public sealed class InputPlanner
{
    private readonly List<int> _buttons = new();
    private readonly List<int> _keys = new();

    public IReadOnlyList<InputAction> Plan(Msg m)
    {
        switch (m.Type)
        {
            case Protocol.TMouseRel: return [new InputAction.MoveBy(m.A, m.B)];
            case Protocol.TMouseAbs: return [new InputAction.MoveTo(m.Fx, m.Fy)];
            case Protocol.TMouseButton: Hold(_buttons, m.A, m.B != 0); return [new InputAction.Button(m.A, m.B != 0)];
            case Protocol.TScroll: return [new InputAction.Wheel(m.A, m.B)];
            case Protocol.TKey: Hold(_keys, m.A, m.B != 0); return [new InputAction.Key(m.A, m.B != 0)];
            case Protocol.TText: return string.IsNullOrEmpty(m.S) ? [] : [new InputAction.Text(m.S)];
            default: return [];
        }
    }

    /// <summary>The "up" of every button and key still held, which are then forgotten.</summary>
    public IReadOnlyList<InputAction> ReleaseAll()
    {
        var ups = new List<InputAction>();
        foreach (var b in _buttons) ups.Add(new InputAction.Button(b, false));
        foreach (var k in _keys) ups.Add(new InputAction.Key(k, false));
        _buttons.Clear();
        _keys.Clear();
        return ups;
    }

    private static void Hold(List<int> held, int code, bool down)
    {
        if (!down) held.Remove(code);
        else if (!held.Contains(code)) held.Add(code);
    }
}
