/*
 * Reloads the mod's font assets, then registers the bundled EB Garamond files under Body and the
 * single Forum file under Display for three weights in the shared font registry. Label uses the
 * same family name as Display.
 */
using System;
using OpenTK.Mathematics;
using HarmonyLib;
using Gui.Icons;
using Gui.Icons.Text;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using SkiaSharp;

namespace LorlaRia.Ui
{
    public static class Fonts
    {
        public const string Body = "EB Garamond";
        public const string Display = "LH Forum";
        public const string Label = "LH Forum";
        static bool done;
        static int tries;

        public static void Register(ICoreClientAPI capi)
        {
            // Stops after one completed pass or three started attempts; tries is counted before
            // the try, so only a thrown exception lets a later call try again.
            if (done || capi == null || tries >= 3) return;
            tries++;
            try
            {
                capi.Assets.Reload(new AssetLocation("lorlaria", "fonts"));
                // Uses the Gui mod's loader when its instance exists, otherwise creates one from
                // the client API.
                var loader = Gui.GuiModSystem.Instance?.SkiaAssetLoader ?? new Gui.Rendering.SkiaAssetLoader(capi);

                foreach (var k in new (string file, FontWeight w)[] { ("ebgaramond-regular", FontWeight.Normal), ("ebgaramond-semibold", FontWeight.SemiBold), ("ebgaramond-bold", FontWeight.Bold), ("ebgaramond-italic", FontWeight.Italic) })
                {
                    var f = loader.LoadFont("lorlaria", "fonts/" + k.file + ".ttf");
                    if (f != null) FontRegistry.RegisterCustomFont(Body, k.w, f);
                    else capi.Logger.Warning("[lorlaria] интерфейс: шрифт {0} не найден", k.file);
                }

                var forum = loader.LoadFont("lorlaria", "fonts/forum-regular.ttf");
                if (forum != null)
                {
                    foreach (var w in new[] { FontWeight.Normal, FontWeight.SemiBold, FontWeight.Bold })
                        FontRegistry.RegisterCustomFont(Display, w, forum);
                }
                else capi.Logger.Warning("[lorlaria] интерфейс: шрифт forum-regular не найден");
                // Set even when files were missing, so a missing font is warned about only once.
                done = true;
            }
            catch (Exception e) { capi.Logger.Warning("[lorlaria] интерфейс: шрифты (попытка {0} из 3): {1}", tries, e.Message); }
        }
    }
}
