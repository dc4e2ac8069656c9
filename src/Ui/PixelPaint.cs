/*
 * Drawing helpers for pixel-art surfaces. They cache one SKImage per bitmap, keep one modulate
 * filter per tint colour, and bake each sized nine-slice once. A PixelNine widget passes its
 * settings to RenderPixelNine.Set, which marks the box for layout or paint. The paint step fetches
 * the cached image, has Baked render it through Nine and Tile at whole-pixel size, and draws the
 * result between a Setup and Done pair on the shared paint. None of the caches takes a lock.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Framework;
using Gui.Rendering;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using SkiaSharp;

namespace LorlaRia.Ui;

/// Shared pixel-art painting: cached images of chassis bitmaps, the tint
/// state of the shared paint, and baked nine-slices.  Everything here is
/// plain rectangles and <c>DrawImage</c> with nearest sampling.
public static class PixelPaint
{
    // The caller's canvas and paint are shared, so every paint call
    // re-establishes the whole state it depends on instead of trusting the
    // previous one.
    public static readonly SKSamplingOptions Nearest = new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None);
    /// <summary>
    /// Linear filtering, used by PixelImage when smooth is set.
    /// </summary>
    public static readonly SKSamplingOptions Smooth = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);

    // One image per chassis bitmap, kept until it is forgotten.
    static readonly Dictionary<SKBitmap, SKImage> images = new();
    /// <summary>
    /// The image is made on the first request and reused after that; Forget is the only thing that
    /// removes and disposes it. A null bitmap gives a null image.
    /// </summary>
    public static SKImage Image(SKBitmap bmp)
    {
        if (bmp == null) return null;
        if (!images.TryGetValue(bmp, out SKImage img)) { img = SKImage.FromBitmap(bmp); images[bmp] = img; }
        return img;
    }

    /// Retire one chassis' cached image.
    public static void Forget(SKBitmap bmp)
    {
        // Only an image this cache made is disposed, and a bitmap that was never cached is
        // ignored.
        if (bmp != null && images.Remove(bmp, out SKImage img)) img.Dispose();
    }

    // One ColorFilter per distinct tint, kept forever like the images: a
    // screen with fifty tinted pips would otherwise allocate fifty.
    static readonly Dictionary<Vector4, SKColorFilter> tints = new();

    /// Return the shared paint to a state every pixel draw agrees on: a plain
    /// source-over fill without antialiasing, the tint's colour as a modulate
    /// colour filter and its alpha in the paint.
    public static void Setup(SKPaint p, Vector4 tint)
    {
        p.Shader = null; p.ImageFilter = null; p.MaskFilter = null;
        p.BlendMode = SKBlendMode.SrcOver; p.Style = SKPaintStyle.Fill; p.StrokeWidth = 0;
        p.IsAntialias = false;
        // The filter is per colour only, so any fade stays in the paint's
        // own alpha.
        if (tint == Vector4.One) { p.ColorFilter = null; p.Color = SKColors.White; return; }
        // Alpha is forced to 1 for the key, so (1, 0.5, 0.5, 0.3) and (1, 0.5, 0.5, 1) share one
        // filter.
        Vector4 rgb = new Vector4(tint.X, tint.Y, tint.Z, 1);
        // A tint like (1, 1, 1, 0.5) only fades, so there is no filter and just the paint alpha
        // below.
        if (rgb == Vector4.One) p.ColorFilter = null;
        else
        {
            if (!tints.TryGetValue(rgb, out SKColorFilter f))
            {
                f = SKColorFilter.CreateBlendMode(Pal.Sk(rgb), SKBlendMode.Modulate);
                tints[rgb] = f;
            }
            p.ColorFilter = f;
        }
        // The alpha is truncated and clamped: W 0.5 gives 127, and a W above 1 or below 0 ends at
        // 255 or 0.
        p.Color = new SKColor(255, 255, 255, (byte)Math.Clamp((int)(tint.W * 255), 0, 255));
    }

    public static void Done(SKPaint p)
    {
        // Done clears the tint and turns antialiasing back on, so every Setup must be paired with
        // a Done once the image is drawn.
        p.ColorFilter = null; p.Color = SKColors.White; p.IsAntialias = true;
    }

    // One baked image per (chassis, slice, scale, centre, size): cells of the
    // same size share one, so a repaint costs a single image copy.  Past 256
    // entries the cache starts over; the dropped images are disposed one
    // round later.
    static readonly Dictionary<(SKBitmap, (int, int, int, int), float, bool, int, int), SKImage> baked = new();
    /// <summary>
    /// The retired list holds images dropped at the last reset until the next reset disposes them.
    /// </summary>
    static readonly List<SKImage> retired = new();

    /// The nine-slice of <paramref name="img"/> drawn once into a w x h image.
    public static SKImage Baked(SKBitmap tex, SKImage img, (int, int, int, int) slice, float px, bool center, int w, int h)
    {
        // The key uses the bitmap, not img. Two calls with the same bitmap, slice, scale, centre
        // flag and size get the same image even if img differs.
        var key = (tex, slice, px, center, w, h);
        if (baked.TryGetValue(key, out SKImage hit)) return hit;
        // The check runs only on a miss, so a reset happens when a new entry would be the 258th.
        // Errors while disposing the older round are swallowed.
        if (baked.Count > 256)
        {
            foreach (SKImage old in retired)
            {
                try { old.Dispose(); } catch { }
            }
            retired.Clear();
            retired.AddRange(baked.Values);
            baked.Clear();
        }
        using (var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul)))
        {
            using (var canvas = new SKCanvas(bmp))
            using (var paint = new SKPaint { IsAntialias = false, Color = SKColors.White })
            {
                canvas.Clear(SKColors.Transparent);
                // The bake uses a plain white paint with no antialiasing, so no tint is baked in.
                // The tint is applied when the baked image is drawn, and every tint shares one
                // bake.
                RenderPixelNine.Nine(canvas, img, paint, slice, px, w, h, center);
            }
            SKImage made = SKImage.FromBitmap(bmp);
            baked[key] = made;
            return made;
        }
    }
}

/// A chassis bitmap drawn as a nine-slice behind an optional child, at
/// <c>px</c> device pixels per texel.
public sealed class PixelNine : SingleChildWidget
{
    private readonly SKBitmap tex;
    private readonly (int, int, int, int) slice;
    private readonly float px;
    private readonly Vector4 tint;
    private readonly bool center;
    private readonly float? width;
    private readonly float? height;

    /// <summary>
    /// px defaults to 2 device pixels per texel, tint to opaque white, and center to true. A width
    /// or height fixes that dimension.
    /// </summary>
    public PixelNine(SKBitmap texture, (int, int, int, int) slice, Widget child = null, float px = Kit.Px,
        Vector4? tint = null, bool center = true, float? width = null, float? height = null, Key key = null) : base(child, key)
    {
        tex = texture;
        this.slice = slice;
        this.px = px;
        this.tint = tint ?? Vector4.One;
        this.center = center;
        this.width = width;
        this.height = height;
    }

    public override RenderObject CreateRenderObject()
    {
        var ro = new RenderPixelNine();
        UpdateRenderObject(ro);
        return ro;
    }

    public override void UpdateRenderObject(RenderObject renderObject)
    {
        ((RenderPixelNine)renderObject).Set(tex, slice, px, tint, center, width, height);
    }
}

internal sealed class RenderPixelNine : RenderProxyBox
{
    private SKBitmap tex;
    private (int, int, int, int) slice;
    private float? fw;
    private float? fh;
    private float px = Kit.Px;
    private Vector4 tint = Vector4.One;
    private bool center = true;

    public void Set(SKBitmap t, (int, int, int, int) s, float p, Vector4 tn, bool c, float? w, float? h)
    {
        // Only a change of fixed size needs a new layout. Any other setting change only needs a
        // repaint.
        bool relayout = fw != w || fh != h;
        bool repaint = t != tex || s != slice || p != px || tn != tint || c != center;
        tex = t; slice = s; px = p; tint = tn; center = c; fw = w; fh = h;
        if (relayout) MarkNeedsLayout();
        else if (repaint) MarkNeedsPaint();
    }

    protected override void PerformLayout()
    {
        LayoutConstraints cons = Constraints;
        // The fixed width or height is pinned within the parent's constraints; without either, the
        // parent's constraints pass through unchanged.
        if (fw.HasValue || fh.HasValue) cons = LayoutConstraints.TightFor(fw, fh).Enforce(Constraints);
        if (Children.Count > 0)
        {
            RenderObject child = Children[0];
            child.X = 0;
            child.Y = 0;
            child.Layout(cons);
            // The child sits at the origin and the box takes its size, clamped to the constraints.
            Size = cons.Constrain(child.Size);
            return;
        }
        // With no child, the box takes its fixed size, using 0 for any dimension that was not
        // given.
        Size = cons.Constrain(new Vector2(fw ?? 0, fh ?? 0));
    }

    protected override void PaintInternal(PaintingContext context)
    {
        var img = PixelPaint.Image(tex);
        if (img == null || Size.X <= 0 || Size.Y <= 0) return;
        // The 0.01 tolerance keeps a size of 40.005 at 40 instead of 41, while 40.2 rounds up to
        // 41; the result is never below 1.
        int bw = Math.Max(1, (int)Math.Ceiling(Size.X - 0.01f));
        int bh = Math.Max(1, (int)Math.Ceiling(Size.Y - 0.01f));
        // Boxes wider or taller than 4096 are not drawn at all.
        if (bw > 4096 || bh > 4096) return;
        // The bake is made at whole-pixel size and stretched onto the fractional Size with nearest
        // sampling.
        var bakedImage = PixelPaint.Baked(tex, img, slice, px, center, bw, bh);
        var paint = context.SharedPaint;
        PixelPaint.Setup(paint, tint);
        context.Canvas.DrawImage(bakedImage,
            SKRect.Create(0, 0, bw, bh),
            SKRect.Create(0, 0, Size.X, Size.Y),
            PixelPaint.Nearest, paint);
        PixelPaint.Done(paint);
    }

    /// Draw one chassis as a nine-slice into w x h, one source texel covering
    /// <paramref name="px"/> device pixels.  <paramref name="center"/> false
    /// draws only the ring around an empty middle.
    public static void Nine(SKCanvas canvas, SKImage img, SKPaint paint,
        (int l, int t, int r, int b) s, float px, float w, float h, bool center = true)
    {
        int iw = img.Width, ih = img.Height;
        // Slice insets in texels become device pixels: a slice of (3, 3, 3, 3) at px 2 gives 6 on
        // each side. With w 10, l + r is 12, so pl is about 0.833, l and r become 5, and lx is
        // about 1.667.
        float l = s.l * px, t = s.t * px, r = s.r * px, b = s.b * px;
        // Corners that do not fit the destination shrink proportionally.
        float pl = l + r > w ? w / (l + r) : 1f, pt = t + b > h ? h / (t + b) : 1f;
        l *= pl; r *= pl; t *= pt; b *= pt;
        float lx = px * pl, ly = px * pt; // what one source texel covers
        // Cell boundaries in source texels and in destination pixels; index x spans the left,
        // middle and right cells.
        int[] xs = { 0, s.l, iw - s.r, iw };
        int[] ys = { 0, s.t, ih - s.b, ih };
        float[] dx = { 0, l, w - r, w };
        float[] dy = { 0, t, h - b, h };
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 3; x++)
            {
                // Without center the middle cell is left out.
                if (x == 1 && y == 1 && !center) continue;
                int sw = xs[x + 1] - xs[x], sh = ys[y + 1] - ys[y];
                float dw = dx[x + 1] - dx[x], dh = dy[y + 1] - dy[y];
                // Cells with no texels or no room are skipped, such as the left column when the
                // slice's l is 0.
                if (sw <= 0 || sh <= 0 || dw <= 0.01f || dh <= 0.01f) continue;
                // Edge cells use the shrunk scale, so a corner's drawn size equals its destination
                // and one copy fills it. The middle column and row keep the full px, so they
                // repeat whole texels.
                Tile(canvas, img, paint, xs[x], ys[y], sw, sh, dx[x], dy[y], dw, dh,
                    x == 1 ? px : lx, y == 1 ? px : ly);
            }
    }

    /// Fill the destination with whole copies of the source cell, drawn at
    /// <paramref name="ppx"/> x <paramref name="ppy"/> per texel; the last
    /// row and column are cropped.
    public static void Tile(SKCanvas canvas, SKImage img, SKPaint paint,
        int sx, int sy, int sw, int sh, float x, float y, float w, float h,
        float ppx, float ppy)
    {
        // A 4-texel cell at 2 px per texel is 8 wide, so a 20-wide run gets copies at 0, 8 and 16,
        // and the last is 4 wide, taking 2 texels.
        float cw = sw * ppx, ch = sh * ppy; // source cell drawn size
        if (cw <= 0 || ch <= 0) return;

        // The 0.01 tolerance stops a sliver copy when float steps land just short of the edge.
        for (float cy = 0; cy < h - 0.01f; cy += ch)
        {
            float tileH = Math.Min(ch, h - cy), srcH = tileH / ppy;
            for (float cx = 0; cx < w - 0.01f; cx += cw)
            {
                float tileW = Math.Min(cw, w - cx), srcW = tileW / ppx;
                canvas.DrawImage(img, SKRect.Create(sx, sy, srcW, srcH), SKRect.Create(x + cx, y + cy, tileW, tileH), PixelPaint.Nearest, paint);
            }
        }
    }
}
