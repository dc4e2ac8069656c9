/*
 * Starts the harness with or without the jewelry mod enabled and checks the pan block's patched
 * state on both server and client worlds. With the mod, a Harmony postfix on CANBlockPan.OnLoaded
 * fills dropsBySourceMat with wildcard material keys. It also sets the add-material hint to the
 * matching blocks and logs a count per side. Without the mod no patch is registered. A pan whose
 * data breaks the postfix keeps what OnLoaded left and draws a single warning.
 */
using System.Linq;
using canjewelry.src.blocks;
using HarmonyLib;
using StandIn;
using Vintagestory.API.Common;
using Xunit;

namespace LorlaRia.Tests
{
    public class PanCompatTests
    {
        /// <summary>
        /// Single throws unless exactly one pan has this code in the given world.
        /// </summary>
        static CANBlockPan Pan(World w, string code = "canjewelry:pan-wooden")
            => w.BlockList.OfType<CANBlockPan>().Single(b => b.Code.ToString() == code);

        [Fact]
        public void WithTheJewelryModThePanGetsItsTableAndTheMatchingBlocksAsHint()
        {
            using var game = Harness.Start(g =>
            {
                g.EnableMod("canjewelry");
                g.BlockTypes.Add(("game:sand-limestone", typeof(Block), null));
                g.BlockTypes.Add(("game:gravel-andesite", typeof(Block), null));
            });
            // Keys are wildcards by material family and come out in sorted order here.
            Assert.Equal(new[] { "game:gravel-*", "game:sand-*" }, Pan(game.Server.TheWorld).dropsBySourceMat.Keys.Order());
            var client = Pan(game.Client.TheWorld);
            Assert.Equal(2, client.dropsBySourceMat.Count);
            var add = client.interactions.Single(i => i.ActionLangCode == "heldhelp-addmaterial");
            // The hint lists the granite blocks first, then the blocks this test added, in the
            // order they were added.
            Assert.Equal(new[] { "game:sand-granite", "game:gravel-granite", "game:sand-limestone", "game:gravel-andesite" }, add.Itemstacks.Select(s => s.Collectible.Code.ToString()));
            Assert.Equal(2, client.interactions.Length);
            // The material-count line is logged exactly once on each side.
            Assert.Single(game.Server.Log.Lines, l => l.Contains("в дроп-таблице 2 материалов"));
            Assert.Single(game.Client.Log.Lines, l => l.Contains("в дроп-таблице 2 материалов"));
        }

        [Fact]
        public void WithoutTheJewelryModNothingIsPatched()
        {
            using var game = Harness.Start();
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(CANBlockPan), "OnLoaded")));
        }

        [Fact]
        public void AFailingPostfixWarnsOnceAndLeavesThePanAsOnLoadedLeftIt()
        {
            using var game = Harness.Start(g =>
            {
                g.EnableMod("canjewelry");
                // Both pans give panningDrops as a bare number, and the postfix fails on that.
                // With two failing pans, the log must still carry the warning only once.
                g.BlockTypes.Add(("canjewelry:pan-bad", typeof(CANBlockPan), "{\"panningDrops\": 5}"));
                g.BlockTypes.Add(("canjewelry:pan-worse", typeof(CANBlockPan), "{\"panningDrops\": 5}"));
            });
            var bad = Pan(game.Client.TheWorld, "canjewelry:pan-bad");
            Assert.Null(bad.dropsBySourceMat);
            Assert.Empty(bad.interactions.Single(i => i.ActionLangCode == "heldhelp-addmaterial").Itemstacks);
            Assert.Single(game.Log, l => l.Contains("постфикс не сработал"));
        }
    }
}
