/*
 * Holds every panel look as a shared static Look instance, grouped by role: window frames, wells
 * and slots, tooltip, plank and knob, plates, status tags, pages, tab rails, the selection and
 * keys. Plate, key and tab looks are private and reached through Plate, Key and Tab, which map a
 * state string or flag onto one of the fixed instances and fall back to the resting look for
 * anything unrecognised. The same state always returns the same instance, which matters because
 * Surface detects a look change by reference and repaints only when the instance differs.
 */
using OpenTK.Mathematics;

namespace LorlaRia.Ui;

// Every colour in the UI in one place.
public static class Looks
{
    // ---- the dark frame ------------------------------------------------------------------------------------------
    public static readonly Look Window = new() { Fill = Pal.Dark.Wood, Nine = "frame", Border = Pal.Dark.Hair, BorderW = 1 };
    // The quiet cast for a window sitting over the vanilla HUD.
    public static readonly Look WindowLight = new() { Fill = Pal.Light.Wood, Nine = "frame", Border = H("28211c"), BorderW = 1 };
    /// <summary>
    /// An alpha below 1 lets whatever lies beneath show faintly through the HUD panel.
    /// </summary>
    public static readonly Look Hud = new() { Fill = H("1d1712", 0.94f), Nine = "frame", Border = Pal.Dark.Hair, BorderW = 1 };

    // ---- the well and its track ----------------------------------------------------------------------------------
    public static readonly Look Well = new() { Fill = Pal.Dark.WellDark, Border = Pal.Dark.Hair, BorderW = 1 };
    public static readonly Look Slot = new() { Fill = Pal.Dark.Track, Border = Pal.Dark.Hair, BorderW = 1 };
    /// <summary>
    /// No border is set, so Surface paints the tooltip as fill only, and an alpha just under 1
    /// keeps it slightly translucent.
    /// </summary>
    public static readonly Look Tip = new() { Fill = H("1d1712", 0.97f) };

    // ---- the sill and the plank ----------------------------------------------------------------------------------
    public static readonly Look Plank = new() { Fill = Pal.Light.Wood };
    public static readonly Look Knob = new() { Fill = Pal.Dark.Brass, Border = Pal.Dark.Ink, BorderW = 1 };

    // ---- the plate -------------------------------------------------------------------------------------------------
    private static readonly Look plateRest = new() { Fill = H("2a2119", 1f), Border = Pal.Dark.Hair, BorderW = 1 };
    private static readonly Look plateLit = new() { Fill = H("332a20", 1f), Border = Pal.Dark.Brass, BorderW = 1 };
    private static readonly Look platePress = new() { Fill = Pal.Dark.WellDark, Border = Pal.Dark.Hair, BorderW = 1 };
    private static readonly Look plateOff = new() { Fill = H("221b15", 1f), Border = H("3a3026"), BorderW = 1 };
    /// <summary>
    /// This reads plateRest.Fill while static fields initialise in textual order, so plateRest must
    /// stay declared above this line or the read hits null.
    /// </summary>
    private static readonly Look plateAccent = new() { Fill = plateRest.Fill, Border = Pal.Dark.Brass, BorderW = 1 };
    private static readonly Look plateDanger = new() { Fill = H("2a2119", 1f), Border = Pal.Dark.Danger, BorderW = 1 };

    // ---- status tags -------------------------------------------------------------------------------------------------
    public static readonly Look Tag = new() { Fill = Pal.Dark.WellDark, Border = Pal.Dark.Hair, BorderW = 1 };
    public static readonly Look TagBad = new() { Fill = Pal.Dark.WellDark, Border = Pal.Dark.Danger, BorderW = 1 };
    /// <summary>
    /// A border width of 0 makes Surface skip its border step, leaving a bare recessed plate.
    /// </summary>
    public static readonly Look TagOff = new() { Fill = Pal.Dark.WellDark, BorderW = 0 };

    // ---- documents ---------------------------------------------------------------------------------------------------
    public static readonly Look Page = new() { Fill = Pal.Light.Wood, Border = Pal.Light.Hair, BorderW = 1 };

    // ---- the tab rail --------------------------------------------------------------------------------------------------
    // The rail is a brass sill under the active screen and a hairline under the others.
    private static readonly Look tabOn = new() { UnderOnly = true, Under = Pal.Dark.Brass, UnderW = 3 };
    /// <summary>
    /// UnderOnly makes Surface draw nothing but a rule of width UnderW along the bottom edge: 3 for
    /// the active tab and 1 here.
    /// </summary>
    private static readonly Look tabOff = new() { UnderOnly = true, Under = Pal.Dark.Hair, UnderW = 1 };

    // ---- the selection -------------------------------------------------------------------------------------------------
    public static readonly Look Selected = new() { Fill = H("332a20", 1f), Border = Pal.Dark.Brass, BorderW = 1 };

    private static readonly Look keyRest = new() { Fill = H("2a2119", 1f), Border = Pal.Dark.Hair, BorderW = 1 };
    private static readonly Look keyDone = new() { Fill = Pal.Dark.WellDark, Border = H("2e251b", 1f), BorderW = 1 };
    private static readonly Look keyCur = new() { Fill = Pal.Dark.Accent, Border = Pal.Dark.BrassDeep, BorderW = 1 };
    private static readonly Look keyMiss = new() { Fill = H("3a1d16", 1f), Border = Pal.Dark.Danger, BorderW = 1 };

    /// <summary>
    /// Unknown strings and null fall through to plateRest, and the match is exact and
    /// case-sensitive, so "Lit" gives the resting look.
    /// </summary>
    public static Look Plate(string state) => state switch
    {
        "lit" => plateLit,
        "press" => platePress,
        "off" => plateOff,
        "accent" => plateAccent,
        "danger" => plateDanger,
        _ => plateRest,
    };

    /// <summary>
    /// Maps plate texture names onto key looks: the lit plate is the current key, the pressed plate
    /// a done key and the off plate a missed one.
    /// </summary>
    public static Look Key(string tex) => tex switch
    {
        "plate-lit" => keyCur,
        "plate-press" => keyDone,
        "plate-off" => keyMiss,
        _ => keyRest,
    };

    public static Look Tab(bool on) => on ? tabOn : tabOff;

    private static Vector4 H(string h, float a = 1f) => Pal.Hex(h, a);
}
