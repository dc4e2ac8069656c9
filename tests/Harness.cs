// Starts the built mod in the stand-in game, as the start does. Tests share static state (Harmony
// patches, the HUD, notices), so they run one at a time.
using System;
using System.Linq;
using System.Reflection;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaRia.Tests
{
    static class Harness
    {
        public static readonly string ModFolder = typeof(Harness).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;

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
