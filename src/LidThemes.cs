namespace RemoteLaptop.Core;

/// Which side‑photo the browser draws. The theme is a wire id, so it is kept as a plain string.
public static class LidThemes
{
    public const string Plain = "plain";
    public const string Hp = "hp";
    public const string Dell = "dell";
    public const string Microsoft = "microsoft";
    public const string MacBook = "macbook";
    public const string ThinkPad = "thinkpad";

    public static readonly string[] Ids = { Plain, Hp, Dell, Microsoft, MacBook, ThinkPad };

    public static readonly string[] Labels = { "Plain", "HP style", "Dell style", "Surface style", "MacBook style", "ThinkPad style" };

    public static string Canon(string id)
    {
        foreach (var c in Ids) { if (c == id) return c; }
        return Plain;
    }

    public static int IndexOf(string id)
    {
        return Array.IndexOf(Ids, Canon(id));
    }

    public static string Label(string id)
    {
        return Labels[IndexOf(id)];
    }

    /// Top and bottom colours of the lid's metal band, as ARGB values.
    public static (int Top, int Bottom) Metal(string id)
    {
        switch (Canon(id))
        {
            case Hp: return (-2433567, -5656907);
            case Dell: return (-14276565, -15855855);
            case Microsoft: return (-1447708, -3882050);
            case MacBook: return (-2499617, -5328457);
            case ThinkPad: return (-14935012, -16053493);
            default: return (-12960446, -14934495);
        }
    }

    /// Whether the lid's metal is a light one.
    public static bool IsLight(string id)
    {
        var c = Canon(id);
        return c == Hp || c == Microsoft || c == MacBook;
    }

    /// The accent the on‑screen keyboard uses for each theme, as an ARGB value.
    public static int Accent(string id)
    {
        switch (Canon(id))
        {
            case Hp: return -11563521;
            case Dell: return -12932634;
            case Microsoft: return -10963201;
            case MacBook: return -3945512;
            case ThinkPad: return -40358;
            default: return -9459457;
        }
    }

    /// Keeps a card index inside the list of themes.
    public static int Clamp(int i)
    {
        return i < 0 ? 0 : (i >= Ids.Length ? Ids.Length - 1 : i);
    }

    public static float ScrollForIndex(int i, float pitch)
    {
        return Clamp(i) * pitch;
    }

    public static int NearestIndex(float scroll, float pitch)
    {
        return pitch <= 0 ? 0 : Clamp((int)MathF.Round(scroll / pitch, MidpointRounding.AwayFromZero));
    }

    /// Where the scroller should come to rest once the pointer lets go. A flick always
    /// travels to the *next* card – the one the motion was heading for – rather than
    /// snapping back to whichever one the release point happened to be nearest.
    public static int AfterRelease(float scroll, float pitch, float velocityPxPerSec, float flingPxPerSec = 600)
    {
        var near = NearestIndex(scroll, pitch);
        if (pitch <= 0) return near;
        if (MathF.Abs(velocityPxPerSec) >= flingPxPerSec)
        {
            var floor = (int)MathF.Floor(scroll / pitch);
            return Clamp(velocityPxPerSec < 0 ? floor + 1 : floor);
        }
        return near;
    }

    /// How big a card's photo is drawn for how many card‑widths it is off the viewport centre.
    public static float CardScale(float distanceInCards)
    {
        return 1 - 0.28f * MathF.Min(1, MathF.Abs(distanceInCards));
    }
}
