// Starts the built mod in the stand-in game, as the start does. Tests share static state (Harmony
// patches, the HUD, notices), so they run one at a time.
using System;
using System.Linq;
using System.Reflection;
using SkiaSharp;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaRia.Tests
{
    static class Harness
    {
        public static readonly string ModFolder = typeof(Harness).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;

        /// <summary>How many pixels of the client's frame in the area are within tol of the colour.</summary>
        public static int Pixels(Game game, SKRectI area, SKColor c, int tol = 6)
        {
            var f = game.Client.RenderImpl.Frame;
            int n = 0;
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                {
                    var p = f.GetPixel(x, y);
                    if (Math.Abs(p.Red - c.Red) <= tol && Math.Abs(p.Green - c.Green) <= tol && Math.Abs(p.Blue - c.Blue) <= tol) n++;
                }
            return n;
        }

        public static Game Start(Action<Game> before = null)
        {
            var game = new Game();
            before?.Invoke(game);
            game.LoadMod(ModFolder);
            game.Start();
            return game;
        }
    }
}
