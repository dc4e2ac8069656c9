/*
 * Two pixel-art widgets plus a plain style record. PixelImage stretches a whole bitmap over a
 * fixed size, using PixelPaint's image cache and its Setup/Done tinting. Tube draws a progress bar
 * from plain rectangles in a fixed order: rim, hairline, track, fill, zones, ticks, marker. Each
 * widget passes its settings to its render box's Set, which marks the box for layout when the size
 * changes and for paint otherwise. Look only holds values for the caller to set.
 */
using System;
using Gui.Core.Framework;
using Gui.Rendering;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using SkiaSharp;

namespace LorlaRia.Ui;

/// A bitmap drawn at a fixed size, nearest-neighbour unless smooth, with an
/// optional tint.
public sealed class PixelImage : RenderObjectWidget
{
    private readonly float height;
    private readonly SKBitmap picture;
    private readonly bool smooth;
    private readonly Vector4 tint;
    private readonly float width;

    public PixelImage(SKBitmap bitmap, float width, float height, Vector4? tint = null, bool smooth = false, Key key = null) : base(key)
    {
        picture = bitmap;
        this.width = width;
        this.height = height;
        this.tint = tint ?? Vector4.One;
        this.smooth = smooth;
    }

    public override RenderObject CreateRenderObject()
    {
        var ro = new RenderPixelImage();
        UpdateRenderObject(ro);
        return ro;
    }

    public override void UpdateRenderObject(RenderObject renderObject)
    {
        ((RenderPixelImage)renderObject).Set(picture, width, height, tint, smooth);
    }
}

internal sealed class RenderPixelImage : RenderBox
{
    private SKBitmap picture;
    private float width;
    private float height;
    private Vector4 tint = Vector4.One;
    private bool smooth;

    public void Set(SKBitmap b, float ww, float hh, Vector4 t, bool s)
    {
        // Only a change of width or height forces a layout. Bitmap, tint or sampling changes only
        // repaint.
        bool relayout = ww != width || hh != height, repaint = b != picture || t != tint || s != smooth;
        picture = b; width = ww; height = hh; tint = t; smooth = s;
        if (relayout) MarkNeedsLayout();
        else if (repaint) MarkNeedsPaint();
    }

    /// <summary>
    /// The fixed size is clamped to the parent's constraints, so a tighter parent shrinks the
    /// image.
    /// </summary>
    protected override void PerformLayout() =>
        Size = Constraints.Constrain(new Vector2(width, height));

    protected override void PaintInternal(PaintingContext context)
    {
        // The image comes from the shared cache, which keeps it until PixelPaint.Forget is called
        // for this bitmap.
        var img = PixelPaint.Image(picture);
        if (img == null) return;
        var paint = context.SharedPaint;
        PixelPaint.Setup(paint, tint);
        // The whole bitmap is stretched over the widget's size.
        context.Canvas.DrawImage(img,
            SKRect.Create(0, 0, img.Width, img.Height),
            SKRect.Create(0, 0, Size.X, Size.Y),
            smooth ? PixelPaint.Smooth : PixelPaint.Nearest, paint);
        PixelPaint.Done(paint);
    }
}

/// A pixel progress bar: ink rim, hairline, track, a fill with a lighter top
/// row, optional colour zones, graduation marks and a marker.  Everything is
/// plain rectangles.
/// zones: (frac at which the colour ends, colour), ascending.
public sealed class Tube : RenderObjectWidget
{
    public const float Height2 = 10;
    private readonly Vector4 fill;
    private readonly float frac;
    private readonly float marker;
    private readonly float[] marks;
    private readonly float px;
    private readonly bool ticks;
    private readonly float width;
    /// <summary>
    /// The palette is taken from Pal.Cur when the widget is built, not when it paints.
    /// </summary>
    private readonly Swatch pal = Pal.Cur;
    private readonly (float, Vector4)[] zones;

    public Tube(float frac, Vector4 fill, float? width = null, float px = Kit.Px,
                (float, Vector4)[] zones = null, float marker = -1, float[] marks = null, bool ticks = false, Key key = null) : base(key)
    {
        // frac is clamped to 0 to 1, and a missing width is stored as NaN, meaning use the
        // available width.
        this.frac = Math.Clamp(frac, 0, 1); this.fill = fill; this.width = width ?? float.NaN;
        this.px = px; this.zones = zones; this.marker = marker; this.marks = marks; this.ticks = ticks;
    }

    public override RenderObject CreateRenderObject() { var ro = new RenderTube(); UpdateRenderObject(ro); return ro; }

    public override void UpdateRenderObject(RenderObject ro) =>
        ((RenderTube)ro).Set(frac, fill, width, px, zones, marker, marks, ticks, pal);
}

internal sealed class RenderTube : RenderBox
{
    // Painting draws many small rects per repaint; reusing one
    // IsAntialias=false paint spares an alloc-per-rect.
    static readonly SKPaint P = new SKPaint { IsAntialias = false };

    private float frac;
    private Vector4 fill;
    private float width = float.NaN;
    private float px = Kit.Px;
    private (float, Vector4)[] zones;
    private float marker = -1;
    private float[] marks;
    private Swatch pal = Pal.Light;

    public void Set(float f, Vector4 col, float w, float p, (float, Vector4)[] z, float m, float[] mk, bool t, Swatch sw)
    {
        pal = sw ?? Pal.Light;
        // Equals is used because NaN != NaN would be true and force a layout on every update with
        // no width. Every call marks at least a repaint.
        bool relayout = !w.Equals(width) || p != px;
        frac = f; fill = col; width = w; px = p; zones = z; marker = m; marks = mk;
        if (relayout) MarkNeedsLayout(); else MarkNeedsPaint();
    }

    protected override void PerformLayout()
    {
        // Under unbounded width the bar takes 200. Its height is 5 px, for example 10 at px 2.
        float avail = float.IsPositiveInfinity(Constraints.MaxWidth) ? 200 : Constraints.MaxWidth;
        float tw = float.IsNaN(width) ? avail : Math.Min(width, avail);
        Size = Constraints.Constrain(new Vector2(tw, 5 * px));
    }

    /// <summary>
    /// The colour's own alpha is multiplied by a, so a half-transparent colour at a 0.55 wash ends
    /// near 0.275.
    /// </summary>
    private static SKColor C(Vector4 v, float a = 1) => Pal.Sk(new Vector4(v.X, v.Y, v.Z, v.W * a));

    // Mix toward white, keeping the colour's alpha.
    private static Vector4 Lighter(Vector4 v, float k) => Pal.Mix(v, new Vector4(1, 1, 1, v.W), k);

    protected override void PaintInternal(PaintingContext context)
    {
        var c = context.Canvas;
        float w = Size.X, h = Size.Y;
        if (w <= 0 || h <= 0) return;
        // At px 2 a logic pixel is 1 device pixel and at px 4 it is 2; at px 1, 0.5 rounds to even
        // 0, so the floor of 1 applies.
        float s = Math.Max(1, (float)Math.Round(px / 2)); // logic pixel, never below one device px
        float inset = 2 * s;
        // A 100-wide bar at s 1 has an inner track 96 wide starting at 2.
        float iw = Math.Max(0, w - 4 * s), ih = Math.Max(0, h - 4 * s);

        // The shared paint may carry state from another tube or caller, so it is reset here.
        P.Shader = null; P.MaskFilter = null; P.ColorFilter = null;
        P.Style = SKPaintStyle.Fill; P.IsAntialias = false;

        // Ink rim, then the hairline one logic pixel inside it, then the track.
        P.Color = C(pal.Ink); c.DrawRect(0, 0, w, h, P);
        P.Color = C(pal.Hair, 0.7f); c.DrawRect(s, s, w - 2 * s, h - 2 * s, P);
        P.Color = C(pal.Track); c.DrawRect(inset, inset, iw, ih, P);

        // The fill with a lighter top row, then the zone washes over it.
        // The fill width is rounded to whole pixels.
        float fillW = (float)Math.Round(iw * frac);
        if (fillW > 0)
        {
            P.Color = C(fill); c.DrawRect(inset, inset, fillW, ih, P);
            P.Color = C(Lighter(fill, 0.28f)); c.DrawRect(inset, inset, fillW, s, P);
        }

        if (zones != null)
        {
            float lo = 0;
            foreach (var (at, col) in zones)
            {
                // Each zone runs from the previous zone's end to its own, so (0.25, red) then (1,
                // green) washes red over 0 to 24 and green over 24 to 96 of a 96 track, each at
                // 55% of the colour's alpha.
                float x0 = inset + iw * lo, x1 = inset + iw * Math.Clamp(at, 0, 1);
                if (x1 > x0) { P.Color = C(col, .55f); c.DrawRect(x0, inset, x1 - x0, ih, P); }
                lo = at;
            }
        }

        // Graduations: one thin parchment tick per mark.
        if (marks != null)
        {
            P.Color = C(pal.Parchment, .8f);
            foreach (float at in marks)
                c.DrawRect((float)Math.Round(inset + iw * Math.Clamp(at, 0, 1)) - s * 0.5f, 0, s, h, P);
        }

        // The marker: a brass column inside an ink surround.
        if (marker >= 0)
        {
            // A negative marker hides it. The ink surround is 4 logic pixels wide, with a brass
            // core 2 wide inset one logic pixel at top and bottom.
            float mx = (float)Math.Round(inset + iw * Math.Clamp(marker, 0, 1));
            P.Color = C(pal.Ink); c.DrawRect(mx - 2 * s, 0, 4 * s, h, P);
            P.Color = C(pal.Brass); c.DrawRect(mx - s, s, 2 * s, h - 2 * s, P);
        }
        // Antialiasing is turned back on for whatever uses this paint next.
        P.IsAntialias = true;
    }
}

/// The description of one surface: the chassis and the ink to draw it with.
/// Fields are set by name at the call site.
public sealed class Look
{
    public Vector4 Fill;
    public bool Grain;
    public float Radius;
    public Vector4 Border;
    public float BorderW;
    public Vector4 Shadow;
    public float ShadowY;
    public float ShadowBlur;
    public Vector4 Inset;
    public Vector4 Highlight;
    public Vector4 Under;
    public float UnderW;
    public bool UnderOnly;
    public string Nine;
}
