/*
 * Plays short interface sounds through the world's sound system, with each named cue fixing asset,
 * volume, pitch and pitch jitter. Sounds play relative to the listener and are disposed when they
 * finish.
 */
using System;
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
    public static class Sfx
    {
        static readonly Random rnd = new Random();
        public static void Play(string path, float volume = .4f, float pitch = 1f, float vary = .1f)
        {
            var api = Kit.Api;
            // Before Init or outside a world there is nothing to play on, so calls do nothing.
            if (api?.World == null) return;
            try
            {
                var s = api.World.LoadSound(new SoundParams(new AssetLocation(path))
                {
                    SoundType = EnumSoundType.Sound,
                    Volume = volume,
                    Pitch = pitch + (float)(rnd.NextDouble() * 2 - 1) * vary,
                    DisposeOnFinish = true,
                    RelativePosition = true
                });
                if (s == null) return;
                s.Start();
            }
            catch { }
        }

        public static void Hover() => Play("game:sounds/tick", .08f, 1.3f, .12f);
        public static void Press() => Play("game:sounds/menubutton_wood", .32f, 1f, .1f);
        public static void Toggle() => Play("game:sounds/effect/woodswitch", .3f, 1.05f, .1f);
        public static void Tab() => Play("game:sounds/effect/latch", .22f, 1.25f, .08f);
        public static void Page() => Play("game:sounds/effect/swoosh", .12f, 1.7f, .12f);

        public static void Commit() => Play("game:sounds/effect/latch", .45f, .85f, .05f);
        public static void Write() => Play("game:sounds/effect/writing", .4f, 1f, .08f);
        public static void Deny() => Play("game:sounds/menubutton_down", .3f, .7f, .05f);
        /// <summary>
        /// The caller chooses the pitch and only .02 jitter is added, so the chosen pitch stays
        /// audible.
        /// </summary>
        public static void Tick(float pitch) => Play("game:sounds/tick", .18f, pitch, .02f);

        public static void Open() => Play("game:sounds/block/basketopen", .25f, 1.1f, .08f);
        public static void Close() => Play("game:sounds/block/basketclose", .2f, 1.1f, .08f);
    }
}
