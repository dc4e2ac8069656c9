/*
 * Covers the mod's helpers one at a time. Wrapped tick timers survive their own exceptions. The
 * lhperf command measures timers. Stat values set for a time are removed at their latest deadline.
 * The stat, key and overlay helpers are also checked. Several tests use a bare Entity with no
 * harness to show the helpers work without a running game.
 */
using System;
using System.Linq;
using SkiaSharp;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

namespace LorlaRia.Tests
{
    public class TicksStatsOverlayTests
    {
        [Fact]
        public void AFailingTimerKeepsTickingAndIsLoggedOnce()
        {
            using var game = Harness.Start();
            int calls = 0;
            // W wraps the handler. It throws on every 50 ms tick, yet more than eight calls in 0.5
            // s show the listener keeps running, and the error is logged once.
            game.Client.Events.RegisterGameTickListener(LHTicks.W("test: boom", _ => { calls++; throw new InvalidOperationException("boom"); }), 50);
            game.Run(0.5);
            Assert.True(calls >= 8);
            Assert.Single(game.Client.Log.Lines, l => l.Contains("таймер «test: boom» упал"));
        }

        [Fact]
        public void LhperfMeasuresTheModsTimers()
        {
            using var game = Harness.Start();
            game.Command(EnumAppSide.Client, "lhperf start");
            game.Run(0.6);
            game.Command(EnumAppSide.Client, "lhperf stop");
            string report = game.Command(EnumAppSide.Server, "lhperf report");
            Assert.Contains("lorlaria.craftpick", report);
            Assert.Contains("LhHud: дооткрыть слой", report);
            // After stop, the report has no timer still marked as running.
            Assert.DoesNotContain(", идёт", report);
            // An unknown subcommand answers with the usage line.
            Assert.Equal("lhperf start | stop | report", game.Command(EnumAppSide.Client, "lhperf what"));
        }

        [Fact]
        public void SetForRemovesTheStatAfterItsLatestDeadline()
        {
            using var game = Harness.Start();
            var e = game.ServerPlayer.Entity;
            // Deadlines only move later. The 1 s set gives t=1.0, and the 0.1 s set at t=0.5 would
            // give 0.6, so 1.0 stays and the value is present at t=0.8. The next set moves the
            // deadline to 1.8, so the value is present at 1.1 and gone at 1.9.
            LHStats.SetFor(game.Server, e, "walkspeed", "lhbound", -0.5f, 1f);
            game.Step(0.5f);
            LHStats.SetFor(game.Server, e, "walkspeed", "lhbound", -0.5f, 0.1f);
            game.Step(0.3f);
            Assert.True(LHStats.TryGet(e, "walkspeed", "lhbound", out float v));
            Assert.Equal(-0.5f, v);
            LHStats.SetFor(game.Server, e, "walkspeed", "lhbound", -0.5f, 1f);
            game.Step(0.3f);
            Assert.True(LHStats.TryGet(e, "walkspeed", "lhbound", out _));
            game.Step(0.8f);
            Assert.False(LHStats.TryGet(e, "walkspeed", "lhbound", out _));
        }

        [Fact]
        public void StatHelpersWriteOnlyChangesAndNeverThrow()
        {
            // A missing stat category gives false or does nothing, without throwing.
            var e = new Entity();
            Assert.False(LHStats.TryGet(e, "nocategory", "x", out _));
            LHStats.RemoveIfPresent(e, "nocategory", "x");
            LHStats.SetIfChanged(e, "walkspeed", "lhslow", 0.2f);
            var first = e.Stats["walkspeed"].ValuesByKey["lhslow"];
            LHStats.SetIfChanged(e, "walkspeed", "lhslow", 0.2f);
            // Setting the same value again leaves the stored entry object untouched.
            Assert.Same(first, e.Stats["walkspeed"].ValuesByKey["lhslow"]);
            LHStats.SetIfChanged(e, "walkspeed", "lhslow", 0.3f);
            Assert.Equal(0.3f, e.Stats["walkspeed"].ValuesByKey["lhslow"].Value);
            LHStats.RemoveIfPresent(e, "walkspeed", "lhslow");
            Assert.False(LHStats.TryGet(e, "walkspeed", "lhslow", out _));
        }

        [Fact]
        public void KeysReadTheEntitysAttributes()
        {
            var e = new Entity { Properties = { Attributes = JsonObject.Parse("{\"isMechanical\": true}") } };
            // Every check is false on an entity without attributes and on null, and VervaFx gives
            // 0 when no tree is present.
            Assert.False(LHKeys.IsKnockedOut(e) || LHKeys.IsBound(e) || LHKeys.IsKnockedOut(null) || LHKeys.IsMechanical(new Entity()));
            Assert.Equal(0f, LHKeys.VervaFx(e, "haze"));
            e.WatchedAttributes.SetFloat(LHKeys.KoLeft, 3f);
            e.WatchedAttributes.SetBool(LHKeys.Bound, true);
            var fx = new TreeAttribute();
            fx.SetFloat("haze", 0.4f);
            e.WatchedAttributes.SetAttribute(LHKeys.VervaFxTree, fx);
            Assert.True(LHKeys.IsKnockedOut(e) && LHKeys.IsBound(e) && LHKeys.IsMechanical(e));
            Assert.Equal(0.4f, LHKeys.VervaFx(e, "haze"));
        }

        [Fact]
        public void OverlayLayersDrawRectanglesAndTheSackFallback()
        {
            using var game = Harness.Start();
            var hud = LHOverlayHud.Open(game.Client, _ =>
            {
                // The red rectangle must fully cover the 200×100 area counted below.
                LHOverlay.Rect(100, 100, 50, 200, 100, ColorUtil.ToRgba(255, 200, 30, 30));
                // The sack fallback fills 80×60 from the screen origin in its dark colour.
                LHOverlay.Sack(80, 60);
            });
            game.Run(0.6);
            Assert.True(hud.IsOpened());
            // TryClose is refused, so the overlay HUD stays open.
            Assert.False(hud.TryClose());
            Assert.Equal(200 * 100, Harness.Pixels(game, new SKRectI(100, 100, 300, 200), new SKColor(200, 30, 30), 2));
            Assert.Equal(80 * 60, Harness.Pixels(game, new SKRectI(0, 0, 80, 60), new SKColor(12, 10, 8), 2));
        }
    }
}
