/*
 * Client-only interface startup: resets the HUD, initialises Kit before LHOverlay so the API and
 * fonts are ready, then adds the hold panel; Dispose resets the HUD and overlay again.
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
    public class LHUiSystem : ModSystem
    {
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
        /// <summary>
        /// Vintage Story starts lower ExecuteOrder values first, so this precedes systems left at
        /// the default.
        /// </summary>
        public override double ExecuteOrder() => 0.05;

        public override void StartClientSide(ICoreClientAPI api)
        {
            LhHud.Reset();
            Kit.Init(api);
            LHOverlay.Init(api);
            LhHud.Add(api, LHOverlay.HoldPanel, 30);
        }

        public override void Dispose()
        {
            LhHud.Reset();
            LHOverlay.Dispose();
        }
    }
}
