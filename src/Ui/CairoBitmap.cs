/*
 * Draws with Cairo into an offscreen ARGB32 surface and copies the pixels into a new SkiaSharp
 * bitmap that the caller owns; a zero or negative size returns null.
 */
using System;
using OpenTK.Mathematics;
using HarmonyLib;
using Cairo;
using Gui.Icons;
using Gui.Icons.Text;
using Gui.Rendering.Text;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using SkiaSharp;
using System.Runtime.InteropServices;

namespace LorlaRia.Ui
{
    public static class CairoBitmap
    {
        public static SKBitmap Render(int w, int h, Action<Context> draw)
        {
            if (w <= 0 || h <= 0) return null;
            using var surface = new ImageSurface(Format.ARGB32, w, h);
            using (var ctx = new Context(surface))
                draw(ctx);
            // Makes Cairo finish pending drawing before Data is read.
            surface.Flush();

            var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            var src = surface.Data;
            int stride = surface.Stride;
            IntPtr dst = bmp.GetPixels();
            // Rows are copied one by one because the Cairo stride may be wider than w*4, while the
            // Skia rows are packed at w*4 bytes; Cairo's premultiplied ARGB32 has the same byte
            // order as Bgra8888 Premul on little-endian machines.
            for (int y = 0; y < h; y++)
                Marshal.Copy(src, y * stride, dst + y * w * 4, w * 4);
            bmp.NotifyPixelsChanged();
            return bmp;
        }
    }
}
