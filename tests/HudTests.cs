/*
 * Checks two HUD behaviours by reading colours from the client's rendered frame and lines from its
 * log. The hold bar is driven through LHOverlay's static fields and the right mouse button, and
 * releasing the button must clear those fields. Panels are registered with LhHud.Add as factories
 * with a number each. One whose factory throws is logged at debug level and left out, while the
 * others still show.
 */
using LorlaRia.Ui;
using SkiaSharp;
using Xunit;

namespace LorlaRia.Tests
{
    public class HudTests
    {
        // The hold bar's zones, washed at 55% over the dark track: green (7fc35a) and red (c0392b).
        static readonly SKColor Green = new(79, 112, 55), Red = new(115, 39, 29);
        /// <summary>
        /// A 400 by 118 pixel area centred on x 640 and starting at y 362, where the bar is
        /// expected under the crosshair.
        /// </summary>
        static readonly SKRectI UnderCentre = new(440, 362, 840, 480);

        [Fact]
        public void HoldBarShowsUnderTheCrosshairWhileTheRightButtonIsHeld()
        {
            using var game = Harness.Start();
            // Half held, with a zone from 0.3 to 0.7, so the pixel counts expect both the green
            // zone and red outside it.
            LHOverlay.Hold = 0.5f;
            LHOverlay.HoldZone = new[] { 0.3f, 0.7f };
            LHOverlay.HoldCaption = "Drawing the bow";
            game.Client.InputImpl.InWorldMouseButton.Right = true;
            game.Run(0.5);
            Assert.True(Harness.Pixels(game, UnderCentre, Green) > 50);
            Assert.True(Harness.Pixels(game, UnderCentre, Red) > 50);

            // Once the button is up, 0.2 seconds is enough for the value, zone and caption to be
            // reset and for the green to vanish.
            game.Client.InputImpl.InWorldMouseButton.Right = false;
            game.Run(0.2);
            Assert.Equal(0f, LHOverlay.Hold);
            Assert.Null(LHOverlay.HoldZone);
            Assert.Null(LHOverlay.HoldCaption);
            Assert.Equal(0, Harness.Pixels(game, UnderCentre, Green));
        }

        [Fact]
        public void ThrowingPanelsAreSkippedAndActionPanelsStackAtTheBottomCentre()
        {
            using var game = Harness.Start();
            LhHud.Add(game.Client, () => throw new System.InvalidOperationException("broken panel"), 1);
            LhHud.Add(game.Client, () => HudPanel.Action(W.Txt("first", T.Body())), 2);
            LhHud.Add(game.Client, () => HudPanel.Action(W.Txt("second", T.Body())), 3);
            LhHud.Add(game.Client, () => HudPanel.Corner(W.Txt("corner", T.Body())), 4);
            game.Run(0.2);
            Assert.Contains(game.Client.Log.Lines, l => l == "[Client] Debug: [lorlaria] панель HUD: broken panel");
            // Screen texts list the corner panel, then the action panels with the later one first.
            Assert.Equal(new[] { "corner", "second", "first" }, game.ScreenTexts());
            // The panels' dark plate (1d1712 at 94% over the ground) shows at the bottom centre.
            Assert.True(Harness.Pixels(game, new SKRectI(560, 400, 720, 580), new SKColor(0x20, 0x1b, 0x14), 8) > 200);
        }
    }
}
