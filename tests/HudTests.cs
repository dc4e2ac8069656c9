using SkiaSharp;
using Xunit;

namespace LorlaRia.Tests
{
    public class HudTests
    {
        // The hold bar's zones, washed at 55% over the dark track: green (7fc35a) and red (c0392b).
        static readonly SKColor Green = new(79, 112, 55), Red = new(115, 39, 29);
        static readonly SKRectI UnderCentre = new(440, 362, 840, 480);

        [Fact]
        public void HoldBarShowsUnderTheCrosshairWhileTheRightButtonIsHeld()
        {
            using var game = Harness.Start();
            LHOverlay.Hold = 0.5f;
            LHOverlay.HoldZone = new[] { 0.3f, 0.7f };
            LHOverlay.HoldCaption = "Drawing the bow";
            game.Client.InputImpl.InWorldMouseButton.Right = true;
            game.Run(0.5);
            Assert.True(Harness.Pixels(game, UnderCentre, Green) > 50);
            Assert.True(Harness.Pixels(game, UnderCentre, Red) > 50);

            game.Client.InputImpl.InWorldMouseButton.Right = false;
            game.Run(0.2);
            Assert.Equal(0f, LHOverlay.Hold);
            Assert.Null(LHOverlay.HoldZone);
            Assert.Null(LHOverlay.HoldCaption);
            Assert.Equal(0, Harness.Pixels(game, UnderCentre, Green));
        }
    }
}
