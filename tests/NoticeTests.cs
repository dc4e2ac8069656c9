/*
 * Sends notices through LHNotice from the server player or shows them on the client, then reads
 * the HUD's texts. Tone is checked by counting seal-colour pixels in the bottom-right area where
 * the plates stack. The tests cover localisation, how a tone is chosen, one plate per code with a
 * cap and expiry, and the fallback to in-game errors once the harness is disposed.
 */
using System.Linq;
using LorlaRia.Ui;
using SkiaSharp;
using Xunit;

namespace LorlaRia.Tests
{
    public class NoticeTests
    {
        // The Good tone's seal (a6d982) at the bottom right, where the plates stack.
        static readonly SKRectI BottomRight = new(1000, 450, 1280, 620);

        [Fact]
        public void ServerNoticeReachesTheClientHudLocalised()
        {
            using var game = Harness.Start();
            LHNotice.Send(game.ServerPlayer, "saveok", "lorlaria:ui-close");
            LHNotice.Send(game.ServerPlayer, "nofuel", "lorlaria:no-such-key", 1.5);
            game.Run(0.4);
            // The text that is a known key is localised ("Close"), while the unknown key stays as
            // written. The later notice is listed first.
            Assert.Equal(new[] { "lorlaria:no-such-key", "Close" }, game.ScreenTexts());
            Assert.True(Harness.Pixels(game, BottomRight, new SKColor(0xa6, 0xd9, 0x82)) > 20);
        }

        [Fact]
        public void AnExplicitToneWinsOverTheCode()
        {
            using var game = Harness.Start();
            LHNotice.Send(game.ServerPlayer, "saveok", "lorlaria:ui-close", LHTone.Warn);
            game.Run(0.3);
            Assert.True(Harness.Pixels(game, BottomRight, new SKColor(0xdc, 0xbf, 0x86)) > 20);
            Assert.Equal(0, Harness.Pixels(game, BottomRight, new SKColor(0xa6, 0xd9, 0x82)));
        }

        [Fact]
        public void OnePlatePerCodeAtMostThreeAndTheyExpire()
        {
            using var game = Harness.Start();
            foreach (var code in new[] { "a", "b", "a", "c", "d" }) LHNotice.Show(game.Client, code, "text " + code);
            game.Run(0.1);
            // The second "a" replaces its own plate rather than adding one. With at most three
            // plates, the oldest one, "b", drops out, and the newest plate is listed first.
            Assert.Equal(new[] { "text d", "text c", "text a" }, game.ScreenTexts());
            // Stepping one full LifeMs, plus a short run, leaves no plate on screen.
            game.Step(LHNotice.LifeMs / 1000f);
            game.Run(0.1);
            Assert.Empty(game.ScreenTexts());
        }

        [Fact]
        public void ToneComesFromTheCodeUnlessPinned()
        {
            Assert.Equal(LHTone.Good, LHNotice.ToneOf("hintDone"));
            Assert.Equal(LHTone.Good, LHNotice.ToneOf("craftSuccessful"));
            Assert.Equal(LHTone.Info, LHNotice.ToneOf("fuelHint"));
            Assert.Equal(LHTone.Warn, LHNotice.ToneOf("noFuel"));
            // A null code falls to the Warn tone.
            Assert.Equal(LHTone.Warn, LHNotice.ToneOf(null));
            LHNotice.RegisterTone(LHTone.Info, "noFuelpinned");
            Assert.Equal(LHTone.Info, LHNotice.ToneOf("noFuelpinned"));
        }

        [Fact]
        public void WithoutTheSidesRunningNoticesFallBackToIngameErrors()
        {
            var game = Harness.Start();
            // The harness is disposed before sending, so neither side can show a plate. Each
            // notice lands in that side's IngameErrors as "code: text", with the key localised.
            game.Dispose();
            LHNotice.Send(game.ServerPlayer, "nofuel", "lorlaria:ui-close");
            LHNotice.Show(game.Client, "nofuel", "No fuel");
            Assert.Equal(new[] { "nofuel: Close" }, game.ServerPlayer.IngameErrors);
            Assert.Equal(new[] { "nofuel: No fuel" }, game.Client.IngameErrors);
        }
    }
}
