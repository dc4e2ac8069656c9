/*
 * Carries a Look, an optional fixed size and a progress fraction with its colour from the Surface
 * widget into RenderSurface, whose Set runs on both creation and update and chooses between
 * relayout and repaint. Layout places the single child at the origin. Painting takes one of three
 * paths: an under-rule only, a flat fill under a baked nine-slice frame, or a rounded-rectangle
 * stack. All instances share one static SKPaint plus lazily built grain and blur caches.
 */
using System;
using System.Collections.Generic;
using Gui.Core;
using Gui.Core.Framework;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using SkiaSharp;

namespace LorlaRia.Ui;

// One painter for every surface in this UI. It paints a nine-slice when the look names one; otherwise the rounded
// shadow, fill, grain, progress, inset, highlight and border.
//
// Every paint method states its brush from nothing: Reset().
public sealed class Surface(Look look, Widget? child = null, float? width = null, float? height = null,
    float progress = 0f, Vector4? progressColor = null, Key? key = null) : SingleChildWidget(child, key)
{
    readonly Look look = look;
    readonly float? width = width;
    readonly float? height = height;
    readonly float progress = progress;
    readonly Vector4 progressColor = progressColor ?? Vector4.Zero;

    public override RenderObject CreateRenderObject()
    {
        var ro = new RenderSurface();
        UpdateRenderObject(ro);
        return ro;
    }

    public override void UpdateRenderObject(RenderObject renderObject)
        => ((RenderSurface)renderObject).Set(look, width, height, progress, progressColor);
}

internal sealed class RenderSurface : RenderProxyBox
{
    private Look look;
    private float? fw, fh;
    private float progress;
    private Vector4 progressColor;
    private static SKShader? grain;
    private static readonly SKPaint P = new() { IsAntialias = true };

    // Blur mask filters, one per sigma.
    private static readonly Dictionary<float, SKMaskFilter> blurs = new();

    private static SKMaskFilter Blur(float sigma)
    {
        // Entries are keyed by the exact float and never removed, so each distinct shadow blur
        // keeps one filter for the life of the process.
        if (!blurs.TryGetValue(sigma, out var m)) blurs[sigma] = m = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, sigma);
        return m;
    }

    public void Set(Look l, float? w, float? h, float pr, Vector4 pc)
    {
        var resize = fw != w || fh != h;
        // Looks compare by reference, so a different Look instance with identical values still
        // triggers a repaint.
        var repaint = !ReferenceEquals(look, l) || progress != pr || progressColor != pc;
        look = l; fw = w; fh = h; progress = pr; progressColor = pc;
        if (resize) { MarkNeedsLayout(); return; }   // a size change repaints as well
        if (repaint) MarkNeedsPaint();
    }

    protected override void PerformLayout()
    {
        var c = Constraints;
        if (fw != null || fh != null) c = LayoutConstraints.TightFor(fw, fh).Enforce(Constraints);

        if (Children.Count > 0)
        {
            var ch = Children[0];
            ch.X = 0f;
            ch.Y = 0f;
            ch.Layout(c);
            Size = c.Constrain(ch.Size);
        }
        else
        {
            // Without a child, the fixed sizes stand alone and a missing one counts as zero: fw 40
            // with no fh gives (40, 0) before constraining.
            Size = c.Constrain(new Vector2(fw ?? 0f, fh ?? 0f));
        }
    }

    private static SKColor C(Vector4 v) => Pal.Sk(v);

    // Reset stated from nothing: the shared paint carries no stale shader, blur or stroke into the next draw.
    private static void Reset()
    {
        // BlendMode and ColorFilter are not touched here, so a step that sets a blend mode
        // restores SrcOver itself, and DrawBaked clears the colour filter on its own.
        P.Shader = null;
        P.MaskFilter = null;
        P.Style = SKPaintStyle.Fill;
        P.StrokeWidth = 0f;
        P.IsAntialias = true;
        P.Color = SKColors.White;
    }

    // The grain: a tileable noise image, made into a repeating shader once.
    private static SKShader? Grain()
    {
        if (grain is not null) return grain;
        // If the texture or its image is missing, nothing is cached and the lookup is retried on
        // the next paint.
        var img = PixelPaint.Image(Kit.Tex("fill"));
        if (img is null) return null;
        grain = img.ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Repeat, PixelPaint.Smooth);
        return grain;
    }

    // A 9-slice baked into a pixel image and placed on the surface rect: see PixelPaint.
    private static void DrawBaked(SKCanvas cv, SKBitmap tex, (int l, int t, int r, int b) slice, float w, float h)
    {
        var img = PixelPaint.Image(tex);
        if (img is null) return;
        // The pixel size rounds up except within 0.01 of a whole number: 48.005 gives 48, 48.5
        // gives 49, and anything at or below 1 gives 1.
        int oW = Math.Max(1, (int)Math.Ceiling(w - 0.01f)), oH = Math.Max(1, (int)Math.Ceiling(h - 0.01f));
        // A surface wider or taller than 4096 pixels skips the bake and draws nothing.
        if (oW > 4096 || oH > 4096) return;
        var baked = PixelPaint.Baked(tex, img, slice, Kit.Px, true, oW, oH);
        Reset();
        P.IsAntialias = false;
        P.ColorFilter = null;
        P.Color = SKColors.White;
        cv.DrawImage(baked, SKRect.Create(0f, 0f, oW, oH), SKRect.Create(0f, 0f, w, h), PixelPaint.Nearest, P);
    }

    // The paint order: shadow, fill, grain, clipped progress fill, inset shade, highlight, border last.
    protected override void PaintInternal(PaintingContext context)
    {
        float w = Size.X, h = Size.Y;
        if (look is null || w <= 0 || h <= 0) return;

        var cv = context.Canvas;
        var rect = SKRect.Create(0f, 0f, w, h);

        if (look.UnderOnly)
        {
            // A rail paints only its under-rule.
            Reset();
            P.Color = C(look.Under);
            float uw = Math.Max(1f, look.UnderW);
            // The rule is flush with the bottom edge and at least 1 pixel thick: h 30 with UnderW
            // 3 gives a rule from y 27 to 30.
            cv.DrawRect(0f, h - uw, w, uw, P);
            Reset();
            return;
        }

        if (look.Nine is not null)
        {
            // The flat window on the 9-patch.
            Reset();
            P.Color = C(look.Fill);
            cv.DrawRect(rect, P);

            // The grain and the progress travel are clipped to the surface rect.
            cv.Save();
            cv.ClipRect(rect, SKClipOperation.Intersect, true);
            var fillTex = Kit.Tex("fill");
            // The fill texture is baked unsliced and multiplied over the flat colour, then the
            // blend mode is set back by hand.
            if (fillTex is not null) { Reset(); P.BlendMode = SKBlendMode.Multiply; DrawBaked(cv, fillTex, Kit.NoSlice, w, h); P.BlendMode = SKBlendMode.SrcOver; }
            if (progress > 0f && progressColor.W > 0f)
            {
                Reset();
                P.Color = C(progressColor);
                // Progress is clamped to 0–1 and fills from the left: w 200 with progress 0.25
                // gives a 50-wide band, and 1.5 fills it all.
                cv.DrawRect(SKRect.Create(0f, 0f, w * Math.Clamp(progress, 0f, 1f), h), P);
            }
            cv.Restore();

            var tex = Kit.Tex(look.Nine);
            // The frame is drawn after the clip is restored, over the grain and progress. The
            // stroked border is used only when the frame texture does not resolve.
            if (tex is not null) DrawBaked(cv, tex, Kit.FrameSlice, w, h);
            else if (look.BorderW > 0f && look.Border.W > 0f)   // the frame texture does not resolve
            {
                Reset();
                P.Style = SKPaintStyle.Stroke;
                P.StrokeWidth = look.BorderW;
                P.Color = C(look.Border);
                float bm = look.BorderW / 2f;
                cv.DrawRect(SKRect.Create(bm, bm, w - 2 * bm, h - 2 * bm), P);
            }
            Reset();
            return;
        }

        // The radius never exceeds half the shorter side, so Radius 8 on a 10-high surface becomes
        // 5.
        float r = Math.Min(look.Radius, Math.Min(w, h) / 2f);
        using var rr = new SKRoundRect(rect, r, r);

        // The shadow, with a blur sigma of half the shadow blur.
        if (look.Shadow.W > 0f && look.ShadowBlur > 0f)
        {
            Reset();
            P.Color = C(look.Shadow);
            P.MaskFilter = Blur(look.ShadowBlur / 2f);
            // The shadow is drawn before the fill, outside the clip and shifted down by ShadowY,
            // so only the offset and blurred edge show. ShadowBlur 8 gives sigma 4.
            cv.DrawRoundRect(SKRect.Create(0f, look.ShadowY, w, h), r, r, P);
        }

        // The fill.
        Reset();
        P.Color = C(look.Fill);
        cv.DrawRoundRect(rr, P);
        cv.Save();
        // Clipping to the rounded rect keeps the grain, progress, inset and highlight inside the
        // corners. The matching Restore comes before the border.
        cv.ClipRoundRect(rr, SKClipOperation.Intersect, true);

        // The grain, multiplied over the fill.
        if (look.Grain)
        {
            var g = Grain();
            if (g is not null) { Reset(); P.Shader = g; P.BlendMode = SKBlendMode.Multiply; cv.DrawRect(rect, P); P.BlendMode = SKBlendMode.SrcOver; }
        }

        // The progress travel, clipped to the surface.
        if (progress > 0f && progressColor.W > 0f)
        {
            Reset();
            P.Color = C(progressColor);
            cv.DrawRect(SKRect.Create(0f, 0f, w * Math.Clamp(progress, 0f, 1f), h), P);
        }

        // The inset shade, a short linear gradient from the top.
        if (look.Inset.W > 0f)
        {
            Reset();
            var i0 = C(look.Inset);
            // The gradient fades from the full inset colour at the top to transparent at 7 pixels,
            // or at half the height on short surfaces: h 10 fades by y 5.
            P.Shader = SKShader.CreateLinearGradient(new SKPoint(0f, 0f), new SKPoint(0f, Math.Min(7f, h / 2f)), new[] { i0, i0.WithAlpha(0) }, null, SKShaderTileMode.Clamp);
            cv.DrawRect(rect, P);
            P.Shader.Dispose();
        }

        // The highlight, a band under the top.
        if (look.Highlight.W > 0f)
        {
            Reset();
            P.Color = C(look.Highlight);
            // A 1-pixel band just under the border, inset by 0.6 × radius on each side: w 100 with
            // r 5 gives x 3 and width 94.
            float hx = r * 0.6f, hbw = Math.Max(0f, w - r * 1.2f), hby = look.BorderW;
            cv.DrawRect(SKRect.Create(hx, hby, hbw, 1f), P);
        }
        cv.Restore();

        // The border.
        if (look.BorderW > 0f && look.Border.W > 0f)
        {
            Reset();
            P.Style = SKPaintStyle.Stroke;
            P.StrokeWidth = look.BorderW;
            P.Color = C(look.Border);
            float bm = look.BorderW / 2f, rad = Math.Max(0f, r - bm);
            // The stroke rect is inset by half the width and its radius is reduced by the same
            // amount, so the border's outer edge follows the fill's corners.
            cv.DrawRoundRect(SKRect.Create(bm, bm, w - 2 * bm, h - 2 * bm), rad, rad, P);
        }

        Reset();
    }
}
