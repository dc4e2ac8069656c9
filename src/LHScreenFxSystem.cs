/*
 * Starts screen effects on the client only: each client start clears ScreenFx.Target and the
 * weather state, then constructs a new ScreenFx from the client API without keeping the instance
 * here.
 */
using System;
using HarmonyLib;
using LorlaRia.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using SkiaSharp;

namespace LorlaRia
{
    public class LHScreenFxSystem : ModSystem
    {
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            Array.Clear(ScreenFx.Target, 0, ScreenFx.Target.Length);   // капли/потёки/linger сохраняются между заходами в мир и только гаснут
            ScreenFx.ResetWeather();
            new ScreenFx(api);
        }
    }
}
