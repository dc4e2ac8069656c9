// Stand-in for the outside widget library (namespaces Gui.Rendering, Gui.Rendering.Text,
// Gui.Widgets.Basic): edge insets, fonts, text styles, and text measured and drawn with Skia.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Gui.Rendering
{
    public readonly struct EdgeInsets
    {
        public float Left { get; }
        public float Top { get; }
        public float Right { get; }
        public float Bottom { get; }
        EdgeInsets(float l, float t, float r, float b) { Left = l; Top = t; Right = r; Bottom = b; }
        public static EdgeInsets All(float value) => new(value, value, value, value);
        public static EdgeInsets Only(float left = 0, float top = 0, float right = 0, float bottom = 0) => new(left, top, right, bottom);
        public static EdgeInsets Symmetric(float vertical, float horizontal) => new(horizontal, vertical, horizontal, vertical);
    }

    /// <summary>Loads fonts from the game's assets.</summary>
    public class SkiaAssetLoader
    {
        readonly ICoreClientAPI capi;
        public SkiaAssetLoader(ICoreClientAPI capi) { this.capi = capi; }
        public SKTypeface LoadFont(string domain, string path)
        {
            var data = capi.Assets.TryGet(new AssetLocation(domain, path))?.Data;
            return data == null ? null : SKTypeface.FromData(SKData.CreateCopy(data));
        }
    }

    /// <summary>RGBA colours from 0 to 1 as Skia colours, rounded and clamped.</summary>
    static class Colors
    {
        public static SKColor Sk(Vector4 c) => new((byte)Math.Clamp(c.X * 255 + .5f, 0, 255), (byte)Math.Clamp(c.Y * 255 + .5f, 0, 255),
            (byte)Math.Clamp(c.Z * 255 + .5f, 0, 255), (byte)Math.Clamp(c.W * 255 + .5f, 0, 255));
    }
}

namespace Gui.Rendering.Text
{
    public enum FontWeight { Normal, Medium, SemiBold, Bold, Italic }
    public enum TextAlignment { Left, Center, Right }
    public enum TextOverflow { Clip, Ellipsis }

    public static class FontRegistry
    {
        static readonly Dictionary<(string, FontWeight), SKTypeface> fonts = new();
        public static void RegisterCustomFont(string familyName, FontWeight weight, SKTypeface typeface) => fonts[(familyName, weight)] = typeface;
        public static SKTypeface GetCustomTypeface(string familyName, FontWeight weight) => fonts.TryGetValue((familyName, weight), out var t) ? t : null;

        /// <summary>The registered face, else the system's default face in that weight.</summary>
        internal static SKTypeface Resolve(string familyName, FontWeight weight)
            => GetCustomTypeface(familyName, weight) ?? SKTypeface.FromFamilyName(null,
                weight is FontWeight.Bold or FontWeight.SemiBold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, weight == FontWeight.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;
    }

    public class TextStyle
    {
        public string FontFamily { get; set; }
        public float FontSize { get; set; } = 14;
        public FontWeight Weight { get; set; }
        public Vector4 Color { get; set; } = Vector4.One;
        public bool SoftWrap { get; set; } = true;
        public int MaxLines { get; set; }
        public TextOverflow Overflow { get; set; }
        public TextAlignment Align { get; set; }
        internal TextStyle WithColor(Vector4 c) { var s = (TextStyle)MemberwiseClone(); s.Color = c; return s; }
    }
}

namespace Gui.Widgets.Basic
{
    using Gui.Rendering;
    using Gui.Rendering.Text;

    public class Text : RenderObjectWidget
    {
        readonly string text;
        readonly TextStyle style;
        public Text(string text, TextStyle style) { this.text = text ?? ""; this.style = style ?? new TextStyle(); }
        public override RenderObject CreateRenderObject() => new RenderText { Value = text, Style = style };
        public override void UpdateRenderObject(RenderObject ro) { var r = (RenderText)ro; r.Value = text; r.Style = style; }
    }

    /// <summary>Words wrapped to the width when SoftWrap is on, at most MaxLines lines, an ellipsis where cut.</summary>
    class RenderText : RenderBox
    {
        public string Value;
        public TextStyle Style;
        List<string> lines = new();

        SKFont Font() => new(FontRegistry.Resolve(Style.FontFamily, Style.Weight), Style.FontSize) { Subpixel = true, Edging = SKFontEdging.Antialias };

        protected override void PerformLayout()
        {
            using var font = Font();
            float max = Constraints.MaxWidth;
            lines = new List<string>();
            foreach (var para in Value.Split('\n'))
            {
                if (!Style.SoftWrap || float.IsPositiveInfinity(max)) { lines.Add(para); continue; }
                string line = "";
                foreach (var word in para.Split(' '))
                {
                    string tryLine = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && font.MeasureText(tryLine) > max) { lines.Add(line); line = word; }
                    else line = tryLine;
                }
                lines.Add(line);
            }
            bool cut = Style.MaxLines > 0 && lines.Count > Style.MaxLines;
            if (cut) lines = lines.Take(Style.MaxLines).ToList();
            if (Style.Overflow == TextOverflow.Ellipsis && lines.Count > 0 && (cut || font.MeasureText(lines[^1]) > max))
            {
                string last = lines[^1];
                while (last.Length > 0 && font.MeasureText(last + "…") > max) last = last[..^1];
                lines[^1] = last + "…";
            }
            float w = lines.Count == 0 ? 0 : lines.Max(l => font.MeasureText(l));
            Size = Constraints.Constrain(new Vector2((float)Math.Ceiling(w), (float)Math.Ceiling(lines.Count * font.Spacing)));
        }

        protected override void PaintInternal(PaintingContext context)
        {
            using var font = Font();
            using var paint = new SKPaint { IsAntialias = true, Color = Colors.Sk(Style.Color) };
            float y = -font.Metrics.Ascent;
            foreach (var l in lines)
            {
                float lw = font.MeasureText(l);
                float x = Style.Align switch { TextAlignment.Center => (Size.X - lw) / 2, TextAlignment.Right => Size.X - lw, _ => 0 };
                context.Canvas.DrawText(l, x, y, font, paint);
                y += font.Spacing;
            }
        }
    }

    public class BoxDecoration
    {
        public Vector4 Color { get; set; }
    }

    /// <summary>Fills the space it is given with its decoration's colour.</summary>
    public class Container : RenderObjectWidget
    {
        readonly BoxDecoration decoration;
        public Container(BoxDecoration decoration) { this.decoration = decoration; }
        public override RenderObject CreateRenderObject() => new RenderFill { Color = decoration?.Color ?? default };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderFill)ro).Color = decoration?.Color ?? default;

        class RenderFill : RenderBox
        {
            public Vector4 Color;
            protected override void PerformLayout()
                => Size = Constraints.Constrain(new Vector2(float.IsPositiveInfinity(Constraints.MaxWidth) ? 0 : Constraints.MaxWidth,
                    float.IsPositiveInfinity(Constraints.MaxHeight) ? 0 : Constraints.MaxHeight));
            protected override void PaintInternal(PaintingContext context)
            {
                using var p = new SKPaint { Color = Colors.Sk(Color) };
                context.Canvas.DrawRect(0, 0, Size.X, Size.Y, p);
            }
        }
    }
}
