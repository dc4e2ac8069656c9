/*
 * Keeps two fixed palettes and a current one that the static colour properties read, so drawing
 * code uses Pal.Ink and the like while Use swaps the palette for a scope and its handle restores
 * it. Also converts hex strings, packed ARGB and Skia colours to and from RGBA vectors.
 */
using System;
using OpenTK.Mathematics;
using HarmonyLib;
using Gui.Icons;
using Gui.Icons.Text;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using SkiaSharp;

namespace LorlaRia.Ui
{
    public static class Pal
    {
        public static readonly Swatch Light = new Swatch
        {
            Ink = Hex("211d19"), Parchment = Hex("2a241e"), ParchmentDim = Hex("5a4c3d"), Muted = Hex("877663"),
            Brass = Hex("c2441f"), BrassDeep = Hex("9a3416"), Hair = Hex("a8946f"), Track = Hex("e2d4b4"),
            Danger = Hex("9b1f2e"), Good = Hex("44702a"), Water = Hex("2f6496"), Fire = Hex("c2571a"),
            Wood = Hex("e7d8b9"), WellDark = Hex("ddceac"), Accent = Hex("d9542b"), OnAccent = Hex("fbf1e2"),
            Mark = Hex("2a241e", a: 0.75f), Money = Hex("9a7c1e")
        };
        public static readonly Swatch Dark = new Swatch
        {
            Ink = Hex("1b120a"), Parchment = Hex("f1e3c2"), ParchmentDim = Hex("c9b48e"), Muted = Hex("9c8668"),
            Brass = Hex("dcbf86"), BrassDeep = Hex("a8894f"), Hair = Hex("54432d"), Track = Hex("15100c"),
            Danger = Hex("f08a68"), Good = Hex("a6d982"), Water = Hex("78a8dc"), Fire = Hex("eb8a3c"),
            Wood = Hex("1d1712"), WellDark = Hex("17100a"), Accent = Hex("dcbf86"), OnAccent = Hex("1b120a"),
            Mark = Hex("f1e3c2", a: 0.8f), Money = Hex("e2bb68")
        };
        public static readonly Vector4 Clear = new Vector4(0, 0, 0, 0);

        /// <summary>
        /// Dark is active until Use changes it; the colour properties read this field at call time,
        /// so a style built while a swatch is active keeps that swatch's colours.
        /// </summary>
        private static Swatch cur = Dark;
        public static Swatch Cur => cur;
        /// <summary>
        /// Reference comparison: a separate Swatch with identical colours does not count as dark.
        /// </summary>
        public static bool IsDark => cur == Dark;

        /// <summary>
        /// Null selects Light. Handles must be disposed in reverse order of Use, since each
        /// restores exactly the swatch that was current when it was made.
        /// </summary>
        public static IDisposable Use(Swatch s)
        {
            var prev = cur;
            cur = s ?? Light;
            return new Restore(prev);
        }

        public static Vector4 Ink => cur.Ink; public static Vector4 Parchment => cur.Parchment; public static Vector4 ParchmentDim => cur.ParchmentDim; public static Vector4 Muted => cur.Muted;
        public static Vector4 Brass => cur.Brass; public static Vector4 BrassDeep => cur.BrassDeep; public static Vector4 Hair => cur.Hair; public static Vector4 Track => cur.Track;
        public static Vector4 Danger => cur.Danger; public static Vector4 Good => cur.Good; public static Vector4 Water => cur.Water; public static Vector4 Fire => cur.Fire; public static Vector4 Wood => cur.Wood; public static Vector4 WellDark => cur.WellDark;
        public static Vector4 Accent => cur.Accent; public static Vector4 OnAccent => cur.OnAccent; public static Vector4 Money => cur.Money;

        /// <summary>
        /// Reads the first six hex digits after any leading '#'; extra characters are ignored and
        /// alpha comes only from a. Example: "ff8000" gives (1, 128/255 ≈ 0.502, 0, 1). Shorter
        /// strings throw from Substring.
        /// </summary>
        public static Vector4 Hex(string hex, float a = 1f)
        {
            hex = hex.TrimStart('#');
            int v = Convert.ToInt32(hex.Substring(0, 6), 16);
            return new Vector4(((v >> 16) & 0xff) / 255f, ((v >> 8) & 0xff) / 255f, (v & 0xff) / 255f, a);
        }
        public static Vector4 A(Vector4 c, float a) => new Vector4(c.X, c.Y, c.Z, a);
        /// <summary>
        /// Same channel split as Hex, with alpha from the top byte.
        /// </summary>
        public static Vector4 Argb(int argb) => new Vector4(((argb >> 16) & 0xff) / 255f, ((argb >> 8) & 0xff) / 255f, (argb & 0xff) / 255f, ((argb >> 24) & 0xff) / 255f);
        /// <summary>
        /// Each channel is scaled to 0–255, rounded by adding .5 and clamped, so 0.502 becomes 128
        /// and 1.2 becomes 255.
        /// </summary>
        public static SKColor Sk(Vector4 c) => new SKColor((byte)Math.Clamp((int)(c.X * 255f + .5f), 0, 255), (byte)Math.Clamp((int)(c.Y * 255f + .5f), 0, 255), (byte)Math.Clamp((int)(c.Z * 255f + .5f), 0, 255), (byte)Math.Clamp((int)(c.W * 255f + .5f), 0, 255));
        public static Vector4 Mix(Vector4 a, Vector4 b, float t) => Vector4.Lerp(a, b, Math.Clamp(t, 0f, 1f));

        private sealed class Restore : IDisposable
        {
            private readonly Swatch p;
            public Restore(Swatch p) => this.p = p;
            public void Dispose() => Pal.cur = p;
        }
    }
}
