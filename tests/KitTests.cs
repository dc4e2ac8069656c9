/*
 * Drives a dialog built from the UI kit's widgets through a simulated client, and checks what the
 * widgets do. Input goes to screen rectangles found by GlobalKey, as presses, holds, wheel turns
 * and clicks. The checks are callback counters, started sounds, on-screen texts and pixel counts.
 * Every dialog test goes through Open, which starts the harness and lets an optional setup change
 * the window's fields before TryOpen. It then runs 0.4 s so opening has settled. A second dialog
 * checks where windows open, and the last test checks where Kit.Tex finds textures and how it
 * caches misses.
 */
using System;
using System.IO;
using System.Linq;
using Gui.Widgets.Framework;
using LorlaRia.Ui;
using OpenTK.Mathematics;
using SkiaSharp;
using StandIn;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace LorlaRia.Tests
{
    public class KitTests
    {
        sealed class Window : LhDialog
        {
            /// <summary>
            /// Each key tags one widget, so Rect can find where that widget was laid out on screen.
            /// </summary>
            public readonly GlobalKey Tap = new(), Locked = new(), Hold = new(), Tab = new(), Step = new(), Slide = new(), Well = new();
            public Gui.Widgets.Scroll.ScrollController Scroll = new();
            public readonly Poke Poke = new();
            /// <summary>
            /// LiveMs feeds the Live widgets built in Body. Tests that change it do so in Open's
            /// setup, which runs before TryOpen.
            /// </summary>
            public int Taps, Commits, Builds, Prev, Next, TabTaps, LiveMs = 60000;
            /// <summary>
            /// Starts at -1 so a slider that never reported a value stays apart from one dragged to
            /// 0.
            /// </summary>
            public float Slid = -1;
            /// <summary>
            /// FirstPos hands this back unchanged, so null leaves the opening position to the base
            /// dialog.
            /// </summary>
            public Vector2? First;
            public Window(ICoreClientAPI capi) : base(capi) { }
            protected override string Title => "Test";
            protected override Vector2? FirstPos(Vector2 screen, Vector2 size) => First;
            /// <summary>
            /// The scroll well's Live shares LiveMs and Poke. Firing Poke therefore rebuilds it
            /// with whatever controller Scroll holds at that moment. The stepper and slider Lives
            /// take only a key.
            /// </summary>
            protected override Widget Body() => W.Col(8,
                new Plate("Tap", () => Taps++, key: Tap),
                new Plate("Locked", () => Taps++, enabled: false, reason: "Needs a key", key: Locked),
                new HoldPlate("Hold", () => Commits++, holdMs: 300, key: Hold),
                W.Row(4, new LeatherTab("Tab", false, () => TabTaps++, Tab), new LeatherTab("Active", true, () => TabTaps++)),
                new Live(() => { Builds++; return W.Txt("live", T.Body()); }, LiveMs, Poke),
                new Live(() => new Stepper("v", () => Prev++, () => Next++), key: Step),
                new Live(() => new TubeSlider(0, 0, 100, v => Slid = v, 200), key: Slide),
                new Live(() => new ScrollWell(W.Col(4, Enumerable.Range(1, 20).Select(i => W.Txt("line " + i, T.Body())).ToArray()), 200, 60, Scroll, Well), LiveMs, Poke));

            /// <summary>
            /// Truncates each double to int, with right and bottom taken as x+w and y+h. For
            /// example, x=10.6 and w=20.7 give left 10 and right 31.
            /// </summary>
            public SKRectI Rect(GlobalKey k)
            {
                ScreenRect(k, out double x, out double y, out double w, out double h);
                return new SKRectI((int)x, (int)y, (int)(x + w), (int)(y + h));
            }
        }

        sealed class Chest : LhBlockDialog
        {
            public Chest(ICoreClientAPI capi) : base(new BlockPos(0, 0, 0), new InventoryGeneric(4, "chest", capi), capi) { }
            protected override string Title => "Chest";
            protected override Widget Body() => W.Txt("empty", T.Body());
        }

        /// <summary>
        /// The setup runs before TryOpen, so fields read while the dialog opens are already set.
        /// The caller owns the returned game and must dispose it.
        /// </summary>
        static (Game, Window) Open(Action<Window> setup = null)
        {
            var game = Harness.Start();
            var w = new Window(game.Client);
            setup?.Invoke(w);
            w.TryOpen();
            game.Run(0.4);
            return (game, w);
        }

        /// <summary>
        /// Moves the pointer first so hover state is current when the down event arrives. One Step
        /// then processes both.
        /// </summary>
        static void Press(Game g, int x, int y) { g.MouseMove(x, y); g.MouseDown(x, y); g.Step(); }
        static void Release(Game g, int x, int y) { g.MouseUp(x, y); g.Step(); }
        static void Click(Game g, SKPointI p) { Press(g, p.X, p.Y); Release(g, p.X, p.Y); }
        static SKPointI Mid(SKRectI r) => new(r.MidX, r.MidY);

        /// <summary>Holds the pointer down on the hold plate, then lets go and lets it settle.</summary>
        static void HoldFor(Game g, Window w, double seconds)
        {
            var p = Mid(w.Rect(w.Hold));
            Press(g, p.X, p.Y);
            // The plate commits after holdMs 300. A 0.45 s hold crosses that and a 0.15 s hold
            // does not. The closing 0.4 s run lets the plate settle after release.
            g.Run(seconds);
            Release(g, p.X, p.Y);
            g.Run(0.4);
        }

        [Fact]
        public void WindowOpensTakesTapsAndHoldsAndClosesWithItsButton()
        {
            var (game, w) = Open();
            using var _ = game;
            // Opening the dialog starts the basket-open sound and draws the title.
            Assert.Contains("game:sounds/block/basketopen", game.SoundsStarted);
            Assert.Contains("Test", game.ScreenTexts());

            Click(game, Mid(w.Rect(w.Tap)));
            Assert.Equal(1, w.Taps);
            Assert.Contains("game:sounds/menubutton_wood", game.SoundsStarted);

            HoldFor(game, w, 0.45);
            Assert.Equal(1, w.Commits);
            Assert.Contains("game:sounds/effect/latch", game.SoundsStarted);
            // During the 0.45 s hold the plate starts the tick sound at least four times before
            // the latch sound.
            Assert.True(game.SoundsStarted.Count(s => s == "game:sounds/tick") >= 4);

            // Clicks 37 px left of the window's right edge and 33 px below its top, where the
            // close button must sit for the window to close.
            Click(game, new SKPointI((int)(w.WindowPos.X + w.WindowSize.X - 37), (int)(w.WindowPos.Y + 33)));
            Assert.False(w.IsOpened());
            Assert.Contains("game:sounds/block/basketclose", game.SoundsStarted);
        }

        [Fact]
        public void DisabledPlateDeniesAndShowsItsReasonWhileEnabledOnesLightUp()
        {
            var (game, w) = Open();
            using var _ = game;
            // Pixels counts pixels within tolerance 12 of this brass colour inside the Tap plate.
            // Hovering must add more than 20 such pixels.
            var brass = new SKColor(0xdc, 0xbf, 0x86);
            int resting = Harness.Pixels(game, w.Rect(w.Tap), brass, 12);
            game.MouseMove(Mid(w.Rect(w.Tap)).X, Mid(w.Rect(w.Tap)).Y);
            game.Run(0.3);
            Assert.True(Harness.Pixels(game, w.Rect(w.Tap), brass, 12) > resting + 20);

            Click(game, Mid(w.Rect(w.Locked)));
            Assert.Equal(0, w.Taps);
            Assert.Contains("game:sounds/menubutton_down", game.SoundsStarted);
            // The disabled plate's reason is not on screen right after the denied click. It
            // appears after a further 0.4 s.
            Assert.DoesNotContain("Needs a key", game.ScreenTexts());
            game.Run(0.4);
            Assert.Contains("Needs a key", game.ScreenTexts());
        }

        [Fact]
        public void AnEarlyReleaseDrainsTheHoldWithoutCommitting()
        {
            var (game, w) = Open();
            using var _ = game;
            HoldFor(game, w, 0.15);
            Assert.Equal(0, w.Commits);
            Assert.DoesNotContain("game:sounds/effect/latch", game.SoundsStarted);
        }

        [Fact]
        public void LiveRebuildsOnItsIntervalAndAtOnceOnPoke()
        {
            // LiveMs is set before opening, so the first Live rebuilds every 200 ms. Over 0.5 s
            // that gives 2 or 3 rebuilds, depending on where the interval's phase falls.
            var (game, w) = Open(x => x.LiveMs = 200);
            using var _ = game;
            int before = w.Builds;
            game.Run(0.5);
            Assert.InRange(w.Builds - before, 2, 3);
            before = w.Builds;
            // Fire forces a rebuild on the very next step, without waiting for the 200 ms
            // interval.
            w.Poke.Fire();
            game.Step();
            Assert.Equal(before + 1, w.Builds);
        }

        [Fact]
        public void SliderStepperTabsAndScrollAnswerThePointer()
        {
            var (game, w) = Open();
            using var _ = game;
            var s = w.Rect(w.Slide);
            // The slider spans 0 to 100 over 200 px. A press 40 px in gives 40/200·100 = 20, and
            // the later move to 150 px gives 75.
            Press(game, s.Left + 40, s.MidY);
            Assert.Equal(20f, w.Slid, 1);
            game.MouseMove(s.Left + 150, s.MidY);
            Release(game, s.Left + 150, s.MidY);
            Assert.Equal(75f, w.Slid, 1);

            var st = w.Rect(w.Step);
            // The stepper's left end calls the prev action and its right end the next action, so
            // one left and two right clicks give (1, 2).
            Click(game, new SKPointI(st.Left + 10, st.MidY));
            Click(game, new SKPointI(st.Right - 10, st.MidY));
            Click(game, new SKPointI(st.Right - 10, st.MidY));
            Assert.Equal((1, 2), (w.Prev, w.Next));

            var tab = w.Rect(w.Tab);
            Click(game, Mid(tab));
            // The second click lands 20 px right of the first tab. The count must still be 1, so
            // that click adds no tap.
            Click(game, new SKPointI(tab.Right + 20, tab.MidY));
            Assert.Equal(1, w.TabTaps);

            var well = Mid(w.Rect(w.Well));
            // One wheel notch down moves the well 40 px. A -100 turn clamps at MaxOffset. Twenty
            // body lines are far taller than the 60 px view, which is why MaxOffset exceeds 300.
            game.MouseWheel(well.X, well.Y, -1);
            game.Step();
            Assert.Equal(40f, w.Scroll.Offset);
            game.MouseWheel(well.X, well.Y, -100);
            Assert.Equal(w.Scroll.MaxOffset, w.Scroll.Offset);
            Assert.True(w.Scroll.MaxOffset > 300);

            // A rebuild that hands the well another controller, or takes it away, keeps it scrolling.
            w.Scroll = new();
            w.Poke.Fire();
            game.Step();
            game.MouseWheel(well.X, well.Y, -1);
            Assert.Equal(40f, w.Scroll.Offset);
            // A rebuild with no controller at all must also go through without throwing.
            w.Scroll = null;
            w.Poke.Fire();
            game.Step();
        }

        [Fact]
        public void WindowsOpenAtFirstPosElseCentredAndKeepTheirPlace()
        {
            var (game, w) = Open(x => x.First = new Vector2(40, 50));
            using var _ = game;
            Assert.Equal(new Vector2(40, 50), w.WindowPos);

            var chest = new Chest(game.Client);
            chest.TryOpen();
            game.Step();
            // The chest dialog gives no first position, so it opens centred on the harness's
            // 1280×720 screen.
            Assert.Equal(new Vector2((1280 - chest.WindowSize.X) / 2, (720 - chest.WindowSize.Y) / 2), chest.WindowPos);
            chest.WindowPos = new Vector2(100, 120);
            chest.TryClose();
            // Closing and reopening keeps the position the window was moved to.
            chest.TryOpen();
            game.Step();
            Assert.Equal(new Vector2(100, 120), chest.WindowPos);
        }

        [Fact]
        public void TexturesComeFromAssetsThenDiskAndMissesStayCached()
        {
            using var game = Harness.Start();
            Assert.NotNull(Kit.Tex("seal"));
            // Built-in assets are looked up first ("seal"). DiskRoot then points at a fresh temp
            // folder laid out as textures/gui/ui.
            Kit.DiskRoot = Path.Combine(Path.GetTempPath(), "lorlaria-kit-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(Kit.DiskRoot, "textures", "gui", "ui"));
            using (var f = File.Create(Path.Combine(Kit.DiskRoot, "textures", "gui", "ui", "ondisk.png")))
                new SKBitmap(2, 2).Encode(f, SKEncodedImageFormat.Png, 100);
            Assert.Equal(2, Kit.Tex("ondisk").Width);
            // A miss is cached. A later.png copied in after the first lookup therefore still gives
            // null.
            Assert.Null(Kit.Tex("later"));
            File.Copy(Path.Combine(Kit.DiskRoot, "textures", "gui", "ui", "ondisk.png"), Path.Combine(Kit.DiskRoot, "textures", "gui", "ui", "later.png"));
            Assert.Null(Kit.Tex("later"));
            // DiskRoot is static, so it is cleared to keep other tests off this temp folder.
            Kit.DiskRoot = null;
        }
    }
}
