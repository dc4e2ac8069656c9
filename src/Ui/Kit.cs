/*
 * Shared client interface state: Init stores the client API and registers fonts, Tex and Load turn
 * texture names into cached bitmaps from the game's assets or else from a folder on disk, and
 * Theme builds one widget theme from the Dark palette on first use. Load and Sfx depend on the API
 * saved by Init; before it runs they find no assets and no world.
 */
using System;
using System.IO;
using System.Linq;
using OpenTK.Mathematics;
using HarmonyLib;
using Gui.Icons;
using Gui.Icons.Text;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using SkiaSharp;

namespace LorlaRia.Ui
{
    public static class Kit
    {
        static ICoreClientAPI capi;
        public static ICoreClientAPI Api => capi;

        public const float Px = 2f;

        public static void Init(ICoreClientAPI api)
        {
            capi = api;
            Fonts.Register(api);
        }

        /// <summary>
        /// "lorlaria:frame" becomes "lorlaria:textures/gui/ui/frame.png"; a name without a colon
        /// becomes "textures/gui/ui/frame.png", which Load resolves in the lorlaria domain.
        /// </summary>
        public static SKBitmap Tex(string name)
        {
            int c = name.IndexOf(':');
            if (c >= 0) return Load(name.Substring(0, c + 1) + "textures/gui/ui/" + name.Substring(c + 1) + ".png");
            return Load("textures/gui/ui/" + name + ".png");
        }

        static readonly Dictionary<string, SKBitmap> cache = new Dictionary<string, SKBitmap>();
        /// <summary>Из zip (как у Gui-lib) ИЛИ напрямую с диска (из компонентов при разработке без сборки).</summary>
        public static SKBitmap Load(string path)
        {
            // Misses are cached as null too, so a texture that failed once is never looked up
            // again; cached bitmaps are shared between callers, so none of them may dispose one.
            if (cache.TryGetValue(path, out var c)) return c;
            SKBitmap bmp = null;
            try
            {
                var a = capi?.Assets.TryGet(path.Contains(':') ? new AssetLocation(path) : new AssetLocation("lorlaria", path));
                if (a?.Data != null) bmp = SKBitmap.Decode(a.Data);
                // Disk fallback: "game:textures/x.png" becomes game/textures/x.png under DiskRoot
                // with the platform separator; a path without a domain is tried directly under
                // DiskRoot, then under DiskRoot/lorlaria.
                if (bmp == null && DiskRoot != null)
                {
                    string p = path.Replace(':', '/').Replace('/', Path.DirectorySeparatorChar);
                    string f = Path.Combine(DiskRoot, p);
                    if (!File.Exists(f) && !path.Contains(':')) f = Path.Combine(DiskRoot, "lorlaria", p);
                    if (File.Exists(f)) bmp = SKBitmap.Decode(f);
                }
            }
            catch (Exception e) { capi?.Logger.Warning("[lorlaria] интерфейс: {0}: {1}", path, e.Message); }
            cache[path] = bmp;
            return bmp;
        }

        /// <summary>
        /// Must be set before a texture is first requested, because a cached null means the disk is
        /// not checked again for that path.
        /// </summary>
        public static string DiskRoot;

        public static readonly (int l, int t, int r, int b) FrameSlice = (5, 5, 5, 5);
        public static readonly (int l, int t, int r, int b) PlankSlice = (4, 0, 4, 0);
        public static readonly (int l, int t, int r, int b) PlateSlice = (4, 4, 4, 4);
        public static readonly (int l, int t, int r, int b) WellSlice = (3, 3, 3, 3);
        public static readonly (int l, int t, int r, int b) TabSlice = (4, 4, 4, 4);
        public static readonly (int l, int t, int r, int b) NoSlice = (0, 0, 0, 0);

        static ThemeData theme;
        public static ThemeData Theme
        {
            get
            {
                // Built once and reused; later palette changes do not reach this theme.
                if (theme != null) return theme;
                // The using restores the previous swatch when the getter returns, so Pal.* and T.*
                // defaults below read Dark without changing the palette for other code.
                using var paper = Pal.Use(Pal.Dark);
                var P = Pal.Dark;

                var scheme = ColorScheme.Default();
                scheme.Primary = Pal.Accent; scheme.OnPrimary = Pal.OnAccent; scheme.Secondary = Pal.BrassDeep; scheme.OnSecondary = Pal.OnAccent;
                scheme.Surface = Pal.Wood; scheme.OnSurface = Pal.Parchment; scheme.OnSurfaceVariant = Pal.Muted;
                scheme.Background = Pal.Wood; scheme.OnBackground = Pal.Parchment;
                scheme.SurfaceLow = Pal.WellDark; scheme.SurfaceHigh = Pal.Hex("2a2119"); scheme.Border = Pal.Hair; scheme.OutlineVariant = Pal.Hex("2e251b");
                // Hover and selection are the accent at 8% and 16% alpha; the dropdown below uses
                // the same values.
                scheme.StateHover = Pal.A(Pal.Accent, .08f); scheme.StateSelected = Pal.A(Pal.Accent, .16f);
                scheme.Error = Pal.Danger; scheme.OnError = Pal.OnAccent;

                var text = TextTheme.Default(scheme);
                text.Display = T.Display(30); text.Headline = T.Display(24); text.Title = T.Title(18); text.Subtitle = T.Body(16);
                text.Body = T.Body(15); text.Label = T.Label(13); text.Caption = T.Caption(12);

                const float slot = 48f;
                var slotStyle = ItemSlotStyle.DefaultTheme(scheme);
                slotStyle.Size = slot;
                slotStyle.BackgroundColor = new Vector4(0, 0, 0, 0);
                // Zero alpha at rest, so a slot's border colour appears only on hover, at 70%
                // alpha.
                slotStyle.BorderColor = Pal.A(P.Accent, 0);
                slotStyle.BorderHoverColor = Pal.A(P.Accent, .7f);
                slotStyle.HoverColor = Pal.A(P.Parchment, .07f);

                var fieldStyle = TextFieldStyle.Default(scheme, text);
                fieldStyle.FillColor = Pal.WellDark; fieldStyle.HoverFillColor = Pal.Hex("221b15"); fieldStyle.FocusFillColor = Pal.Hex("17100a");
                fieldStyle.BorderColor = Pal.Hair; fieldStyle.HoverBorderColor = Pal.BrassDeep; fieldStyle.FocusBorderColor = Pal.Accent;
                fieldStyle.BorderThickness = 1f; fieldStyle.CornerRadius = new Vector4(0);
                fieldStyle.Height = 32f;
                fieldStyle.TextStyle = T.Body(16);
                fieldStyle.CursorColor = Pal.Accent; fieldStyle.SelectionColor = Pal.A(Pal.Accent, .3f);

                var dropdownStyle = DropdownStyle.Default(scheme, text);
                dropdownStyle.ButtonColor = Pal.WellDark; dropdownStyle.BorderColor = Pal.Hair; dropdownStyle.BorderThickness = 1f;
                dropdownStyle.ButtonCornerRadius = 0f;
                dropdownStyle.MenuColor = Pal.Hex("221b15"); dropdownStyle.MenuCornerRadius = 0f; dropdownStyle.ItemCornerRadius = 0f;
                dropdownStyle.SelectionColor = Pal.A(Pal.Accent, .16f); dropdownStyle.HoverColor = Pal.A(Pal.Accent, .08f);
                dropdownStyle.SelectionAccentColor = Pal.Accent;
                dropdownStyle.TextStyle = T.Body(15);
                dropdownStyle.ChevronColor = Pal.ParchmentDim;

                var sliderStyle = SliderStyle.Default(scheme);
                // All slider colours are fully transparent; only the track and thumb dimensions
                // carry values.
                sliderStyle.ActiveColor = Pal.Clear; sliderStyle.InactiveColor = Pal.Clear; sliderStyle.ThumbColor = Pal.Clear;
                sliderStyle.TrackHeight = 10f; sliderStyle.ThumbWidth = 10f; sliderStyle.ThumbHeight = 20f; sliderStyle.ThumbRadius = 0f;

                theme = new ThemeData(scheme, text, null, slotStyle, null, dropdownStyle, null, null, sliderStyle, null, fieldStyle, null);
                return theme;
            }
        }
    }
}
