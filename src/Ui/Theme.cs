/*
 * Builds text styles for the interface fonts: each factory picks family, size and weight and, when
 * no colour is passed, reads the current Pal swatch at call time. The extension methods set one
 * property and return the style, so they chain, as in T.Body().Centered().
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
    public static class T
    {
        /// <summary>
        /// Every style starts with soft wrapping on; OneLine keeps that and caps the lines at one.
        /// </summary>
        static TextStyle S(string fam, float size, Vector4 col, FontWeight w = FontWeight.Normal) => new TextStyle
        {
            FontFamily = fam, FontSize = size, Color = col, Weight = w, SoftWrap = true
        };
        public static TextStyle Display(float size = 26, Vector4? col = null) => S(Fonts.Display, size, col ?? Pal.Brass).OneLine();
        public static TextStyle Title(float size = 18, Vector4? col = null) => S(Fonts.Body, size, col ?? Pal.Parchment, FontWeight.SemiBold);
        public static TextStyle Body(float size = 15, Vector4? col = null) => S(Fonts.Body, size, col ?? Pal.Parchment);
        public static TextStyle Strong(float size = 15, Vector4? col = null) => S(Fonts.Body, size, col ?? Pal.Parchment, FontWeight.SemiBold);
        public static TextStyle Italic(float size = 14, Vector4? col = null) => S(Fonts.Body, size, col ?? Pal.ParchmentDim, FontWeight.Italic);
        public static TextStyle Caption(float size = 13, Vector4? col = null) => S(Fonts.Body, size, col ?? Pal.Muted);
        public static TextStyle Label(float size = 14, Vector4? col = null) => S(Fonts.Body, size, col ?? Pal.ParchmentDim, FontWeight.SemiBold).OneLine();
        public static TextStyle Num(float size = 15, Vector4? col = null) => S(Fonts.Body, size, col ?? Pal.Parchment, FontWeight.SemiBold).OneLine();
        public static TextStyle Plate(float size = 15, Vector4? col = null) => S(Fonts.Body, size, col ?? Pal.Parchment, FontWeight.SemiBold).OneLine();

        /// <summary>
        /// Replaces only the colour, keeping size and weight from the factory.
        /// </summary>
        public static TextStyle With(this TextStyle s, Vector4 col) { s.Color = col; return s; }
        public static TextStyle Centered(this TextStyle s) { s.Align = TextAlignment.Center; return s; }
        public static TextStyle Right(this TextStyle s) { s.Align = TextAlignment.Right; return s; }
        /// <summary>
        /// Limits text to one line ending in an ellipsis on overflow; Display, Label, Num and Plate
        /// all pass through here.
        /// </summary>
        public static TextStyle OneLine(this TextStyle s) { s.SoftWrap = true; s.MaxLines = 1; s.Overflow = TextOverflow.Ellipsis; return s; }
    }
}
