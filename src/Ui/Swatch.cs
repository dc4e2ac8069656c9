/*
 * A plain set of named colours forming one palette; Pal builds the Light and Dark instances and
 * exposes the active one through its static properties.
 */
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
    public sealed class Swatch
    {
        public Vector4 Ink, Parchment, ParchmentDim, Muted, Brass, BrassDeep, Hair, Track, Danger, Good, Water, Fire, Wood, WellDark, Accent, OnAccent, Mark, Money;
    }
}
