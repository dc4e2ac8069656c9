/*
 * Provides the client-side drawing pieces for HUD overlays. LHOverlay is a shared static helper.
 * It draws flat colored rectangles through a lazily built 1x1 white texture, draws a full-size
 * hood texture with a retry throttle, and builds the crosshair hold-progress panel from static
 * Hold* state that other code sets. LHOverlayHud is a HUD layer that takes no input and calls a
 * draw callback every frame; it reopens itself if it was closed. LHParticleBoxFixSystem puts a
 * Harmony finalizer on BlockGeneric.GetParticleCollisionBoxes so that exceptions there give null
 * boxes instead of propagating.
 */
using System;
using Gui.Widgets.Framework;
using HarmonyLib;
using LorlaRia.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using static LorlaRia.Ui.W;

namespace LorlaRia
{
    public static class LHOverlay
    {
        static ICoreClientAPI capi;

		/// <summary>
		/// Fill-zone bounds for the hold bar, read only when the array holds exactly two values.
		/// </summary>
		public static float[] HoldZone;

		/// <summary>
		/// Hold progress; any positive value shows the panel, and the bar is capped at 1.
		/// </summary>
		public static float Hold;

		public static string HoldCaption;

		public static Vector4? HoldCaptionColor;

		public static void Init(ICoreClientAPI api)
        {
            // A different API instance means the cached textures belong to the old one, so they
            // are freed before switching.
            if (capi != api) Dispose();
            capi = api;
        }

        static LoadedTexture white;

        /// <summary>
        /// Rect tints this opaque white pixel with its color, so one texture serves every color.
        /// </summary>
        static void EnsureWhite()
        {
            if (white != null || capi == null) return;
            var t = new LoadedTexture(capi) { Width = 1, Height = 1 };
            capi.Render.LoadOrUpdateTextureFromRgba(new[] { unchecked((int)0xFFFFFFFF) }, false, 0, ref t);
            white = t;
        }

        static LoadedTexture sack;
        static bool warnedSack;
        /// <summary>
        /// World time in milliseconds before which a failed hood load is not tried again.
        /// </summary>
        static long sackRetryAt;

        /// <summary>
        /// Draws the hood texture across 0,0 to w,h at z 40, untinted unless a tint is given.
        /// </summary>
        public static void Sack(float w, float h, Vec4f tint = null)
        {
            if (capi == null) return;
            try
            {
                if (sack == null)
                {
                    // During the 1000 ms backoff after a failure nothing is drawn, not even the
                    // fallback.
                    if ((capi.World?.ElapsedMilliseconds ?? 0L) < sackRetryAt) return;
                    var asset = capi.Assets.TryGet(new AssetLocation("lhinsignia",
                        "textures/gui/hood-inside.png"), loadAsset: true);
                    if (asset == null)
                    {
                        // A missing asset is not cached, so the lookup repeats each call and the
                        // fallback is a dark rectangle.
                        Rect(0, 0, 40, w, h, ColorUtil.ToRgba(253, 12, 10, 8));
                        return;
                    }
                    var t = new LoadedTexture(capi);
                    capi.Render.LoadTexture(asset.ToBitmap(capi), ref t);
                    sack = t;
                }
                if (sack.TextureId != 0) capi.Render.Render2DTexture(sack.TextureId, 0f, 0f, w, h, 40f,
                       tint ?? new Vec4f(1f, 1f, 1f, 1f));
                else
                {
                    // A texture id of 0 counts as a failed load: the texture is dropped and
                    // reloaded after the backoff.
                    Free(ref sack);
                    sackRetryAt = (capi.World?.ElapsedMilliseconds ?? 0L) + 1000;
                }
            }
            catch (Exception e)
            {
                Free(ref sack);
                sackRetryAt = (capi.World?.ElapsedMilliseconds ?? 0L) + 1000;
                // Only the first failure is logged, until Dispose resets the flag.
                if (warnedSack) return;
                warnedSack = true;
                capi.Logger.Warning("[lorlaria] изнанка мешка (lhinsignia): {0}", e.Message);
            }
        }


		/// <summary>
		/// Returns null when there is nothing to show. Releasing the right mouse button clears all
		/// hold state, so a new hold must set it again.
		/// </summary>
		public static Widget HoldPanel()
		{
			if (Hold <= 0 || capi == null)
			{
				HoldCaption = null; HoldCaptionColor = null;
				return null;
			}
			if (!capi.Input.InWorldMouseButton.Right)
			{
				Hold = 0; HoldZone = null; HoldCaption = null; HoldCaptionColor = null;
				return null;
			}
			var z = HoldZone;
			// With zone {0.6, 0.8} the bar gets segments ending at 0.6, 0.8 and 1 in three colors.
			// The fill is Hold, capped at 1.
			var bar = z != null && z.Length == 2
				? new Tube(0f, Pal.Hex("d6b260"), 300, Kit.Px,
					new[] { (z[0], Pal.Hex("8a6a3a")), (z[1], Pal.Hex("7fc35a")),
					(1f, Pal.Hex("c0392b")) }, Math.Min(1f, Hold))
				: new Tube(Math.Min(1f, Hold), Pal.Hex("d6b260"), 300, Kit.Px);
			// Without a caption, only the bar sits under the crosshair. With one, the caption and
			// bar are framed in a column with 6 units of spacing.
			if (string.IsNullOrEmpty(HoldCaption)) return HudPanel.UnderCrosshair(bar);
			const float d = 6;
			return HudPanel.UnderCrosshair(HudPanel.Frame(ColC(d,
				HudPanel.Line(HoldCaption, HudPanel.Note(HoldCaptionColor ?? Pal.Parchment), 300f),
				bar)));
		}
		/// <summary>
		/// Draws a solid rectangle in the argb color at depth z.
		/// </summary>
		public static void Rect(float x, float y, float z, float w, float h, int argb)
        {
            if (capi == null) return;
            try
            {
                EnsureWhite();
                capi.Render.Render2DTexture(white.TextureId, x, y, w, h, z, ColorUtil.ToRGBAVec4f(argb));
            }
            catch (Exception e)
            {
                // Dropping the white texture makes the next call rebuild it through EnsureWhite.
                Free(ref white);
                if (warnedWhite) return;
                warnedWhite = true;
                capi.Logger.Warning("[lorlaria] overlay: {0}", e.Message);
            }
        }

        static bool warnedWhite;

        /// <summary>
        /// Also clears the backoff and warning flags, so after re-init loading and logging start
        /// fresh.
        /// </summary>
        public static void Dispose()
        {
            Free(ref white);
			Free(ref sack);
			sackRetryAt = 0;
			warnedSack = warnedWhite = false;
		}
		/// <summary>
		/// Disposal errors are ignored, and the field is nulled either way so lazy loaders rebuild
		/// it.
		/// </summary>
		static void Free(ref LoadedTexture t)
        {
            try { t?.Dispose(); } catch { }
            t = null;
        }
    }

    public class LHOverlayHud : HudElement
    {
        /// <summary>
        /// The layer opens when the level finishes loading. A 500 ms tick reopens it whenever it is
        /// found closed.
        /// </summary>
        public static LHOverlayHud Open(ICoreClientAPI capi, Action<float> draw, double order = 0.98)
        {
            var hud = new LHOverlayHud(capi, draw, order);
            capi.Event.LevelFinalize += () => hud.TryOpen();
            capi.Event.RegisterGameTickListener(LHTicks.W(
                "LHOverlayHud: дооткрыть слой", _ => { if (!hud.IsOpened()) hud.TryOpen(); }), 500, 0);
            return hud;
        }

        readonly Action<float> draw;
        readonly double order;
        public LHOverlayHud(ICoreClientAPI capi, Action<float> draw, double order = 0.98) : base(capi)
        {
            this.draw = draw;
            this.order = order;
        }

        /// <summary>
        /// The layer takes no focus, keyboard or mouse input, so it never blocks play, and it only
        /// renders.
        /// </summary>
        public override bool Focusable => false;
        public override bool ShouldReceiveKeyboardEvents() => false;
        public override bool ShouldReceiveMouseEvents() => false;
        public override bool ShouldReceiveRenderEvents() => true;
        public override double DrawOrder => order;

        bool warned;
        /// <summary>
        /// A throwing callback is logged once per HUD instance and then skipped silently each
        /// frame.
        /// </summary>
        public override void OnRenderGUI(float deltaTime)
        {
            try { draw?.Invoke(deltaTime); }
            catch (Exception e)
            {
                if (warned) return;
                warned = true;
                capi.Logger.Warning("[lorlaria] overlay draw: {0}", e.Message);
            }
        }

        /// <summary>
        /// Refusing to close keeps the overlay up through UI actions that close HUDs.
        /// </summary>
        public override bool TryClose() => false;
    }
    public class LHParticleBoxFixSystem : ModSystem
    {
        const string HarmonyId = "lorlaria.particleboxes";

        Harmony harmony;
        static ILogger logger;
        static int logged;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            logger = api.Logger;
            harmony = new Harmony(HarmonyId);
            try
            {
                var m = AccessTools.Method(typeof(BlockGeneric), nameof(BlockGeneric.GetParticleCollisionBoxes),
                    new[] { typeof(IBlockAccessor), typeof(BlockPos) });
                harmony.Patch(m, finalizer: new HarmonyMethod(typeof(LHParticleBoxFixSystem),
                    nameof(Finalizer)));
            }
            catch (Exception e)
            {
                api.Logger.Warning("[lorlaria] заплатка коробок частиц не поставлена: {0}", e.Message);
            }
        }

        /// <summary>
        /// Returning null swallows any exception, and __result becomes null so callers get no
        /// boxes. Only the first five failures across all blocks are logged.
        /// </summary>
        static Exception Finalizer(Exception __exception, Block __instance, ref Cuboidf[] __result)
        {
            if (__exception == null) return null;
            __result = null;
            if (logged < 5)
            {
                logged++;
                logger?.Warning("[lorlaria] коробки частиц: погашено {0} у блока {1}",
                    __exception.GetType().Name, __instance?.Code);
            }
            return null;
        }

        public override void Dispose()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
            logger = null;
        }
    }
}
